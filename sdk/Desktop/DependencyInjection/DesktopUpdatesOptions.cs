namespace Jalronor.Sdk.Desktop.DependencyInjection;

/// <summary>What the updater knows of the running desktop.</summary>
public sealed class DesktopUpdatesOptions
{
    /// <summary>The version of the running binary, or <c>null</c> when it has none.</summary>
    public string? CurrentVersion { get; set; }
}
