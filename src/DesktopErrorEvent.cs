using Jalronor.Sdk.Desktop.Updates;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>Errors from one installation in one period.</summary>
/// <remarks>
/// <see cref="Installation"/> is read from the telemetry settings and sent unchanged.
/// </remarks>
internal sealed record DesktopErrorEvent
{
    /// <summary>Which copy of the app reported it.</summary>
    public required Guid Installation { get; init; }

    /// <summary>On which channel.</summary>
    public required DesktopUpdateChannel Channel { get; init; }

    /// <summary>Every error kept, with how often each happened.</summary>
    public required IReadOnlyList<DesktopError> Errors { get; init; }
}
