using System.Text.Json.Serialization.Metadata;
using Jalronor.Sdk.Desktop.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Desktop.DependencyInjection;

/// <summary>Container registration of the desktop's settings.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers the section of the settings file kept under <paramref name="name"/>.</summary>
    public static IServiceCollection AddDesktopSettingsSection<T>(this IServiceCollection services, string name, JsonTypeInfo<T> typeInfo, T defaults) =>
        services.AddSingleton<IDesktopSettingsSection<T>>(new DesktopSettingsSection<T>(name, typeInfo, defaults));

    private sealed record DesktopSettingsSection<T>(string Name, JsonTypeInfo<T> TypeInfo, T Default) : IDesktopSettingsSection<T>;
}
