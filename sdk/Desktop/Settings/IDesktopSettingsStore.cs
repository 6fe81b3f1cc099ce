namespace Jalronor.Sdk.Desktop.Settings;

/// <summary>Where the desktop keeps its settings.</summary>
/// <remarks>Each read or write throws <see cref="IOException"/> when the settings can not be read nor written, and <see cref="InvalidDataException"/> when they are invalid.</remarks>
public interface IDesktopSettingsStore
{
    /// <summary>Reads the desktop's own settings.</summary>
    Task<DesktopSettings> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Reads one section, or its default when there is none yet.</summary>
    Task<T> ReadSectionAsync<T>(IDesktopSettingsSection<T> section, CancellationToken cancellationToken);

    /// <summary>Writes one section, leaving the rest of the settings as they are.</summary>
    Task WriteSectionAsync<T>(IDesktopSettingsSection<T> section, T value, CancellationToken cancellationToken);
}
