// Plays the desktop host's part: registers the telemetry, starts it, and uses it a little.
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Pipeline;
using Jalronor.Sdk.Application.Queries;
using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Desktop.Telemetry.DependencyInjection;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
await using var host = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddSingleton<IDesktopSettingsStore>(new JsonDesktopSettingsStore(configuration["Settings"] ?? "settings.json"))
    .AddDesktopTelemetry(configuration, "example")
    .BuildServiceProvider();

var sharing = host.GetRequiredService<IDesktopUsageSharing>();
if (bool.TryParse(configuration["Share"], out var share))
{
    await sharing.ShareAsync(share, CancellationToken.None);
}

sharing.Start();

// What the app's pipeline does before it handles each request.
Type[] requests = [typeof(ExportReportCommand), typeof(ExportReportCommand), typeof(RefreshCacheCommand), typeof(ShowLatestUpdateQuery), typeof(ListAccountsQuery)];
foreach (var request in requests)
{
    foreach (var observer in host.GetServices<IDispatchObserver>())
    {
        observer.Dispatching(request);
    }
}

host.GetRequiredService<ILogger<Program>>().LogError(new IOException("The disk is full."), "Saving {Report} failed", "receipt");

// A desktop runs for a while after Start(), long enough for the launch report it sends in the
// background; this short example waits for it instead.
await Task.Delay(TimeSpan.FromSeconds(2));

if (bool.TryParse(configuration["Crash"], out var crash) && crash)
{
    throw new InvalidOperationException("The example crashes, as asked.");
}

internal sealed record ExportReportCommand : ICommand;

[NotCountedAsFeature]
internal sealed record RefreshCacheCommand : ICommand;

[CountedAsFeature]
internal sealed record ShowLatestUpdateQuery;

internal sealed record ListAccountsQuery;
