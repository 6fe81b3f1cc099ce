using System.Text.Json;
using System.Text.Json.Serialization;
using Jalronor.Sdk.Desktop.Updates;

namespace Jalronor.Sdk.Desktop.Settings;

/// <summary>The desktop's own settings, at the top of the settings file.</summary>
public sealed record DesktopSettings
{
    /// <summary>Gets the release channel the desktop updates itself on.</summary>
    public DesktopUpdateChannel UpdateChannel { get; init; } = DesktopUpdateChannel.Stable;
}

/// <summary>A serialization context of <see cref="DesktopSettings"/>.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true)]
[JsonSerializable(typeof(DesktopSettings))]
internal sealed partial class DesktopSettingsJsonContext : JsonSerializerContext;
