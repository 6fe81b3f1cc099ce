using Jalronor.Sdk.Application.Pipeline;
using Jalronor.Sdk.Desktop.DependencyInjection;
using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Desktop.Telemetry;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Jalronor.Sdk.Desktop.Telemetry.DependencyInjection;

/// <summary>
/// Container registration for crash handling, logs, and opt-in usage reporting on desktop hosts.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Names the configuration section holding <see cref="DesktopTelemetrySettings"/> read by
    /// <see cref="AddDesktopTelemetry"/>.
    /// </summary>
    public const string TelemetrySection = "telemetry";

    /// <summary>
    /// The key holding the API base URL used as the sink's destination.
    /// </summary>
    private const string BaseAddressKey = "ApiClient:BaseAddress";
    private const string EnvironmentKey = "Observability:Environment";
    private const string Development = "development";

    /// <summary>
    /// Wires the desktop's telemetry stack: the settings section reader, the usage sink keyed to the
    /// configured API base URL, the run-summary recorder, feature counting, error capture, and a
    /// logger provider fed by the sink.
    /// </summary>
    /// <param name="services">The desktop host's service collection.</param>
    /// <param name="configuration">
    /// Application configuration carrying <c>ApiClient:BaseAddress</c> and, optionally, an
    /// <c>Observability</c> environment. A missing or invalid <c>ApiClient:BaseAddress</c> leaves the
    /// sink without an API address.
    /// </param>
    /// <param name="serviceName">
    /// Short application name attributed to the sent events.
    /// </param>
    public static IServiceCollection AddDesktopTelemetry(
        this IServiceCollection services,
        IConfiguration configuration,
        string serviceName)
    {
        // Validation runs before anything is registered, so a bad argument leaves the collection
        // unchanged.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // A missing, relative or malformed base address yields null rather than throwing, so the
        // rest of the stack still registers; the sink then has no API address.
        Uri? api = Uri.TryCreate(configuration[BaseAddressKey], UriKind.Absolute, out Uri? uri) ? uri : null;
        // An absent or empty environment value falls back to "development"; a whitespace-only
        // value is kept as given.
        string environment =
            configuration[EnvironmentKey] is { Length: > 0 } value ? value : Development;

        services.AddDesktopSettingsSection(TelemetrySection,
            DesktopTelemetryJsonContext.Default.DesktopTelemetrySettings, DesktopTelemetrySettings.Default);

        // The sink borrows the version the updater reports, so the sent service version matches
        // the binary that was running.
        services.AddSingleton<IDesktopUsageSink>(host => new OtlpDesktopUsageSink
        {
            Api = api,
            ServiceName = serviceName,
            Version = host.GetService<IOptions<DesktopUpdatesOptions>>()?.Value.CurrentVersion,
            Environment = environment,
        });
        // DesktopUsage depends on DesktopErrors, the settings section and the sink, all resolved
        // lazily at first request, so registration order below does not matter.
        services.AddSingleton(host => new DesktopUsage(
            host.GetRequiredService<IDesktopSettingsStore>(),
            host.GetRequiredService<DesktopErrors>(),
            host.GetRequiredService<IDesktopSettingsSection<DesktopTelemetrySettings>>(),
            host.GetRequiredService<IDesktopUsageSink>(),
            host.GetService<ILogger<DesktopUsage>>() ?? NullLogger<DesktopUsage>.Instance));

        // Usage sharing resolves to the same DesktopUsage instance.
        services.AddSingleton<IDesktopUsageSharing>(host => host.GetRequiredService<DesktopUsage>());

        // FeatureUsage and DesktopErrors take TimeProvider from the container when one is
        // registered, so tests can substitute a fake clock; otherwise the system clock is used.
        services.AddSingleton(host => new FeatureUsage(
            host.GetRequiredService<IDesktopSettingsStore>(),
            host.GetRequiredService<IDesktopSettingsSection<DesktopTelemetrySettings>>(),
            host.GetRequiredService<IDesktopUsageSink>(),
            host.GetService<TimeProvider>() ?? TimeProvider.System,
            host.GetService<ILogger<FeatureUsage>>() ?? NullLogger<FeatureUsage>.Instance));
        services.AddSingleton(host => new DesktopErrors(
            host.GetRequiredService<IDesktopSettingsStore>(),
            host.GetRequiredService<IDesktopSettingsSection<DesktopTelemetrySettings>>(),
            host.GetRequiredService<IDesktopUsageSink>(),
            host.GetService<TimeProvider>() ?? TimeProvider.System));
        // The logger provider hands errors and above to the same DesktopErrors, resolved the first
        // time a line is logged, so they are sent through the same sink.
        services.AddSingleton<ILoggerProvider>(host => new DesktopErrorLoggerProvider(host.GetRequiredService<DesktopErrors>));

        // Counts dispatched features through the pipeline's observer list.
        services.AddSingleton<IDispatchObserver>(
            host => new FeatureCountingObserver(host.GetRequiredService<FeatureUsage>()));

        // Returns the same collection to allow chaining further registrations.
        return services;
    }
}
