using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>Whether the desktop shares its usage, and under which installation identifier.</summary>
/// <remarks>
/// These settings identify nothing but the installation: no account, no machine, and no story.
/// </remarks>
public sealed record DesktopTelemetrySettings
{
    /// <summary>Gets the settings as they are when the desktop starts for the first time.</summary>
    public static DesktopTelemetrySettings Default { get; } = new ()
    {
        Installation = Guid.Empty,
        Shares = true,
    };

    /// <summary>Gets the identifier of this installation, drawn at random the first time its start is reported.</summary>
    public required Guid Installation { get; init; }

    /// <summary>Gets a value indicating whether the desktop shares its usage, launch after launch.</summary>
    public required bool Shares { get; init; }
}

/// <summary>A serialization context of <see cref="DesktopTelemetrySettings"/>.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(DesktopTelemetrySettings))]
internal sealed partial class DesktopTelemetryJsonContext : JsonSerializerContext;
