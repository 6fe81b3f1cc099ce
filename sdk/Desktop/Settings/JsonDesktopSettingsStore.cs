using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Jalronor.Sdk.Desktop.Settings;

/// <summary>
/// The settings kept in one JSON file: the desktop's own settings at the top, and each section
/// under its name. Without the file, every setting is at its default.
/// </summary>
/// <param name="path">The settings file.</param>
public sealed class JsonDesktopSettingsStore(string path) : IDesktopSettingsStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <inheritdoc />
    public async Task<DesktopSettings> ReadAsync(CancellationToken cancellationToken) =>
        Deserialize(await LoadAsync(cancellationToken), DesktopSettingsJsonContext.Default.DesktopSettings) ?? new DesktopSettings();

    /// <inheritdoc />
    public async Task<T> ReadSectionAsync<T>(IDesktopSettingsSection<T> section, CancellationToken cancellationToken) =>
        Deserialize((await LoadAsync(cancellationToken))?[section.Name], section.TypeInfo) ?? section.Default;

    /// <inheritdoc />
    public async Task WriteSectionAsync<T>(IDesktopSettingsSection<T> section, T value, CancellationToken cancellationToken)
    {
        // One write at a time, each to a file of its own that then replaces the settings, so that
        // no reader sees half a file.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var settings = await LoadAsync(cancellationToken) ?? [];
            settings[section.Name] = JsonSerializer.SerializeToNode(value, section.TypeInfo);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            await File.WriteAllTextAsync(path + ".tmp", settings.ToJsonString(), cancellationToken);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (UnauthorizedAccessException denied)
        {
            throw new IOException(denied.Message, denied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The whole file, or <c>null</c> while there is none.</summary>
    private async Task<JsonObject?> LoadAsync(CancellationToken cancellationToken)
    {
        string text;
        try
        {
            text = await File.ReadAllTextAsync(path, cancellationToken);
        }
        catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (UnauthorizedAccessException denied)
        {
            throw new IOException(denied.Message, denied);
        }

        try
        {
            return JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("The settings file holds no JSON object.");
        }
        catch (JsonException invalid)
        {
            throw new InvalidDataException(invalid.Message, invalid);
        }
    }

    private static T? Deserialize<T>(JsonNode? node, JsonTypeInfo<T> type)
    {
        try
        {
            return node is null ? default : node.Deserialize(type);
        }
        catch (JsonException invalid)
        {
            throw new InvalidDataException(invalid.Message, invalid);
        }
    }
}
