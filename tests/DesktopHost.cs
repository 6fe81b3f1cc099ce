using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Desktop.Telemetry.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using TelemetryApi;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

/// <summary>
/// A desktop host as a caller joins it: a settings file in a temp folder, a fake clock, logging,
/// and <c>AddDesktopTelemetry</c> pointed at an in-process stand-in of the API.
/// </summary>
internal sealed class DesktopHost : IAsyncDisposable
{
    public DesktopHost(string? settings = null, bool api = true, Action<IServiceCollection>? configure = null, params (string Key, string Value)[] configuration)
    {
        SettingsFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        if (settings is not null)
        {
            File.WriteAllText(SettingsFile, settings);
        }

        using (var free = new TcpListener(IPAddress.Loopback, 0))
        {
            free.Start();
            Api = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/api/";
        }

        Receiver = new TelemetryApiServer(Api, _ => { });
        var values = configuration.ToDictionary(value => value.Key, string? (value) => value.Value);
        if (api)
        {
            values["ApiClient:BaseAddress"] = Api;
        }

        var services = new ServiceCollection()
            .AddLogging(logging => logging.AddFakeLogging())
            .AddSingleton<TimeProvider>(Clock)
            .AddSingleton<IDesktopSettingsStore>(new JsonDesktopSettingsStore(SettingsFile));
        configure?.Invoke(services);
        Services = services.AddDesktopTelemetry(new ConfigurationBuilder().AddInMemoryCollection(values).Build(), "tests").BuildServiceProvider();
    }

    public string Api { get; }

    public string SettingsFile { get; }

    public FakeTimeProvider Clock { get; } = new();

    public TelemetryApiServer Receiver { get; }

    public ServiceProvider Services { get; }

    /// <summary>The installation id the settings file holds.</summary>
    public Guid Installation => JsonNode.Parse(File.ReadAllText(SettingsFile))!["telemetry"]!["installation"]!.GetValue<Guid>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Waits, ten seconds at most, until the stand-in has received the given number of records.</summary>
    public async Task<ReceivedLog[]> ReceivedAsync(int count)
    {
        for (var waited = 0; Receiver.Logs.Count < count && waited < 200; waited++)
        {
            await Task.Delay(50);
        }

        return [.. Receiver.Logs];
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Receiver.Dispose();
    }
}
