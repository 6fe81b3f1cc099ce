using System.Text.Json.Serialization.Metadata;

namespace Jalronor.Sdk.Desktop.Settings;

/// <summary>A part of the settings file that belongs to one feature, kept under its name.</summary>
/// <typeparam name="T">The type of the section's settings.</typeparam>
public interface IDesktopSettingsSection<T>
{
    /// <summary>Gets the name the section is kept under.</summary>
    string Name { get; }

    /// <summary>Gets how the section is read and written.</summary>
    JsonTypeInfo<T> TypeInfo { get; }

    /// <summary>Gets the settings while the file holds none.</summary>
    T Default { get; }
}
