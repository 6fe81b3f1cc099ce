/*
 * Checks the launch report and the sharing choice through DesktopHost. It covers the installation
 * id kept in the settings file, sharing that is on by default, sending nothing when sharing is
 * declined or no API address is set, a corrupt settings file surfacing as InvalidDataException,
 * and the resource attributes carried by each record.
 */
using Jalronor.Sdk.Desktop.DependencyInjection;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

public sealed class UsageTests
{
    [Fact]
    public async Task Start_keeps_a_drawn_id_and_reports_the_launch_on_the_settings_channel()
    {
        // The settings file starts with the beta channel, which the launch record should carry.
        await using var host = new DesktopHost("""{"updateChannel":"beta"}""");
        var sharing = host.Get<IDesktopUsageSharing>();

        sharing.Start();
        var started = Assert.Single(await host.ReceivedAsync(1));
        // A second report reuses the id drawn for the first, so both records carry the same
        // installation.
        await sharing.ReportStartAsync(default);
        var again = (await host.ReceivedAsync(2))[1];

        Assert.Equal("Desktop started", started.Body);
        // host.Installation reads telemetry.installation from the file, so this shows the drawn id
        // was written there.
        Assert.NotEqual(Guid.Empty, host.Installation);
        Assert.Equal(host.Installation.ToString(), started.Attributes["jalronor.installation.id"]);
        Assert.Equal(host.Installation.ToString(), again.Attributes["jalronor.installation.id"]);
        Assert.Equal("beta", started.Attributes["jalronor.update.channel"]);
    }

    [Fact]
    public async Task Sharing_is_on_without_a_file_and_changing_it_keeps_the_id()
    {
        await using var host = new DesktopHost();
        var sharing = host.Get<IDesktopUsageSharing>();

        // With no settings file, sharing is expected to be on.
        Assert.True(await sharing.SharesAsync(default));
        await sharing.ReportStartAsync(default);
        var drawn = host.Installation;
        // Turning sharing off rewrites the section but must keep the id drawn before.
        await sharing.ShareAsync(false, default);

        Assert.False(await sharing.SharesAsync(default));
        Assert.Equal(drawn, host.Installation);
    }

    [Fact]
    public async Task Declined_sharing_sends_nothing_but_keeps_the_drawn_id()
    {
        await using var host = new DesktopHost();
        var sharing = host.Get<IDesktopUsageSharing>();

        await sharing.ShareAsync(false, default);
        await sharing.ReportStartAsync(default);
        host.Get<FeatureUsage>().Used("kept");
        host.Get<ILogger<UsageTests>>().LogError("Failed");
        // Disposing the services first gives anything still buffered its chance to be sent, so an
        // empty log shows nothing went out.
        await host.Services.DisposeAsync();

        Assert.NotEqual(Guid.Empty, host.Installation);
        Assert.Empty(host.Receiver.Logs);
    }

    [Fact]
    public async Task Without_an_API_address_nothing_is_sent_and_the_rest_works()
    {
        // api: false leaves ApiClient:BaseAddress unset.
        await using var host = new DesktopHost(api: false);

        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        host.Get<FeatureUsage>().Used("kept");
        await host.Services.DisposeAsync();

        Assert.NotEqual(Guid.Empty, host.Installation);
        Assert.Empty(host.Receiver.Logs);
    }

    [Fact]
    public async Task A_settings_file_that_is_not_json_is_invalid_data_and_StartAsync_logs_it()
    {
        // "not json" fails to parse, which the settings store reports as InvalidDataException.
        await using var host = new DesktopHost("not json");
        var sharing = host.Get<IDesktopUsageSharing>();

        await Assert.ThrowsAsync<InvalidDataException>(() => sharing.ReportStartAsync(default));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await sharing.SharesAsync(default));
        // Unlike ReportStartAsync, StartAsync is expected to log the failure at Information level
        // instead of throwing it.
        await sharing.StartAsync(default);

        var logged = host.Services.GetFakeLogCollector().LatestRecord;
        Assert.Equal(LogLevel.Information, logged.Level);
        Assert.Contains(nameof(InvalidDataException), logged.Message);
    }

    [Fact]
    public async Task Records_go_to_the_logs_endpoint_with_the_resource_and_the_installation()
    {
        await using var host = new DesktopHost(
            configure: services => services.Configure<DesktopUpdatesOptions>(options => options.CurrentVersion = "1.2.3"),
            configuration: ("Observability:Environment", "staging"));

        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var started = Assert.Single(await host.ReceivedAsync(1));

        Assert.Equal("tests", started.Resource["service.name"]);
        Assert.Equal("1.2.3", started.Resource["service.version"]);
        Assert.Equal("staging", started.Resource["deployment.environment.name"]);
        // os.type follows the platform the tests run on.
        Assert.Contains(started.Resource["os.type"], new[] { "linux", "windows", "darwin" });
        Assert.Equal(host.Installation.ToString(), started.Attributes["jalronor.installation.id"]);
        // Without a settings file, the channel is the default Stable, sent in lowercase.
        Assert.Equal("stable", started.Attributes["jalronor.update.channel"]);
    }
}
