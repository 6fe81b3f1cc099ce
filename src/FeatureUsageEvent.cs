namespace Jalronor.Sdk.Desktop.Telemetry;

using Jalronor.Sdk.Desktop.Updates;

/// <summary>
/// How often the installation used each of the features over the period it counted.
/// </summary>
internal sealed record FeatureUsageEvent()
{
    /// <summary>
    /// The installation.
    /// </summary>
    public required Guid Installation { get; init; }

    /// <summary>
    /// The release channel the installation follows.
    /// </summary>
    public required DesktopUpdateChannel Channel { get; init; }

    /// <summary>
    /// How often each feature was used, by the feature's name.
    /// </summary>
    public required IReadOnlyDictionary<string, int> Uses { get; init; }
}
