namespace Jalronor.Sdk.Desktop.Telemetry;

using Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// Something the desktop app did: it started.
/// </summary>
internal sealed record DesktopUsageEvent()
{
    /// <summary>
    /// The installation.
    /// </summary>
    public required Guid Installation { get; init; }

    /// <summary>
    /// The release channel the installation follows.
    /// </summary>
    public required DesktopUpdateChannel Channel { get; init; }
}
