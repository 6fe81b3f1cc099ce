/*
 * Checks that the desktop telemetry registration adds usage sharing, an error logger provider and
 * a feature-counting dispatch observer, and that a start report carries default resource values.
 * It also checks that null or blank arguments throw before the service collection is changed.
 */
using Jalronor.Sdk.Application.Pipeline;
using Jalronor.Sdk.Desktop.Telemetry.DependencyInjection;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

public sealed class WiringTests
{
    [Fact]
    public async Task Registers_every_part_and_defaults_the_environment()
    {
        await using var host = new DesktopHost();

        // One instance must serve both the concrete usage type and its sharing interface.
        Assert.Same(host.Get<DesktopUsage>(), host.Get<IDesktopUsageSharing>());
        Assert.Contains(host.Services.GetServices<ILoggerProvider>(), provider => provider is DesktopErrorLoggerProvider);
        // Exactly one dispatch observer is expected, and it must be the feature counter.
        Assert.IsType<FeatureCountingObserver>(Assert.Single(host.Services.GetServices<IDispatchObserver>()));

        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var started = Assert.Single(await host.ReceivedAsync(1));
        // The host supplies no environment or version, so these fallback values are expected.
        Assert.Equal("development", started.Resource["deployment.environment.name"]);
        Assert.Equal("unknown", started.Resource["service.version"]);
    }

    [Fact]
    public void Bad_arguments_throw_before_anything_is_registered()
    {
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().Build();

        Assert.Throws<ArgumentNullException>(() => ServiceCollectionExtensions.AddDesktopTelemetry(null!, configuration, "app"));
        Assert.Throws<ArgumentNullException>(() => services.AddDesktopTelemetry(null!, "app"));
        // A name of only whitespace counts as blank and throws.
        Assert.Throws<ArgumentException>(() => services.AddDesktopTelemetry(configuration, " "));
        // None of the failed calls may leave a registration behind.
        Assert.Empty(services);
    }
}
