namespace Jalronor.Sdk.Desktop.Telemetry;


using Jalronor.Sdk.Desktop.Updates;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

/// <summary>
/// The sink that records desktop usage as OpenTelemetry log records and exports them over OTLP to
/// the API's <c>telemetry/v1/logs</c> endpoint, each tagged with the installation and its release
/// channel.
/// </summary>
internal sealed class OtlpDesktopUsageSink : IDesktopUsageSink
{
    /// <summary>
    /// The collector's context for the events.
    /// </summary>
    public const string Category = "Jalronor.Desktop.Usage";

    /// <summary>
    /// The attribute carrying the installation.
    /// </summary>
    public const string InstallationAttribute = "jalronor.installation.id";

    /// <summary>
    /// The attribute carrying the release channel the installation follows.
    /// </summary>
    public const string ChannelAttribute = "jalronor.update.channel";

    /// <summary>
    /// The attribute carrying the feature an event counts.
    /// </summary>
    public const string FeatureAttribute = "jalronor.feature";

    /// <summary>
    /// The attribute carrying how often the feature was used, over the period the event counts.
    /// </summary>
    public const string FeatureCountAttribute = "jalronor.feature.count";

    /// <summary>
    /// The attribute carrying how often an error occurred, over the period the event counts.
    /// </summary>
    public const string ErrorCountAttribute = "jalronor.error.count";

    private const string StartMessage = "Desktop started";

    private const string FeatureMessage = "Feature used";

    private const string UnknownVersion = "unknown";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The API the events are sent to, or <c>null</c> when there is none.
    /// </summary>
    public required Uri? Api { get; init; }

    /// <summary>
    /// The application's name.
    /// </summary>
    public required string ServiceName { get; init; }

    /// <summary>
    /// The application's version, or <c>null</c> when it has none.
    /// </summary>
    public required string? Version { get; init; }

    /// <summary>
    /// The environment the events ship from.
    /// </summary>
    public required string Environment { get; init; }

    /// <inheritdoc />
    public Task SendAsync(DesktopUsageEvent started, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(started);
        // The formatter returns a fixed text because the record's attributes come from the state
        // and not from the message.
        return ExportAsync(logger => logger.Log(LogLevel.Information, default,
                new UsageState(started.Installation, started.Channel, StartMessage), exception: null,
                (_, _) => StartMessage),
            cancellationToken);
    }

    /// <inheritdoc />
    public Task SendAsync(FeatureUsageEvent used, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(used);
        return ExportAsync(logger =>
        {
            // Each feature becomes its own log record, carrying its count for the period.
            foreach (var (feature, uses) in used.Uses)
            {
                var state = new UsageState(used.Installation, used.Channel, FeatureMessage)
                {
                    new (FeatureAttribute, feature),
                    new (FeatureCountAttribute, uses),
                };
                logger.Log(LogLevel.Information, default, state, exception: null, (_, _) => FeatureMessage);
            }
        },
        cancellationToken);
    }

    /// <inheritdoc />
    public Task SendAsync(DesktopErrorEvent failed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(failed);
        return ExportAsync(logger =>
        {
            foreach (var error in failed.Errors)
            {
                var state = new UsageState(failed.Installation, failed.Channel, error.Template)
                {
                    new ("code.namespace", error.Category),
                    new (ErrorCountAttribute, error.Count),
                };
                // The exception attributes are added only when an exception type exists, and the
                // stack trace is included only then.
                if (error.ExceptionType is { } type)
                {
                    state.Add(new ("exception.type", type));
                    state.Add(new ("exception.stacktrace", error.StackTrace));
                }

                // The formatter reads index 2, which is the template that UsageState always puts
                // third; reordering its entries would break this cast.
                logger.Log(error.Fatal ? LogLevel.Critical : LogLevel.Error, default, state, exception: null,
                    (logged, _) => (string)logged[2].Value!);
            }
        },
        cancellationToken);
    }

    private Task ExportAsync(Action<ILogger> log, CancellationToken cancellationToken)
    {
        // When there is no API, the events are dropped without being sent.
        if (Api is not { } source)
        {
            return Task.CompletedTask;
        }
        var relay = new Uri(source, "telemetry/v1/logs");
        // Each export builds its own client and factory and disposes both when it finishes; the
        // factory is disposed first, and disposing it flushes the exporter, which is what actually
        // sends the records through the still-open client.
        return Task.Run(() =>
        {
            using var client = new HttpClient { Timeout = Timeout };
            using var factory = LoggerFactory.Create(builder => builder.AddOpenTelemetry(telemetry =>
            {
                // An empty resource builder keeps out the default attributes, so only these
                // attributes describe the source.
                telemetry.SetResourceBuilder(ResourceBuilder.CreateEmpty()
                    .AddService(ServiceName, serviceVersion: Version ?? UnknownVersion)
                    .AddAttributes([new("deployment.environment.name", Environment),
                        new("os.type", OperatingSystemType)]));
                telemetry.AddOtlpExporter(exporter =>
                {
                    exporter.Protocol = OtlpExportProtocol.HttpProtobuf;
                    exporter.Endpoint = relay;
                    // The exporter uses this client so that the ten-second timeout applies to the
                    // upload.
                    exporter.HttpClientFactory = () => client;
                });
            }));
            log(factory.CreateLogger(Category));
        },
        cancellationToken);
    }

    /// <summary>
    /// Any system that is neither macOS nor Windows is reported as "linux".
    /// </summary>
    private static string OperatingSystemType => OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? "darwin"
        : OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>
    /// A log record's attributes: the installation, its update channel and the message template,
    /// followed by the structured values.
    /// </summary>
    private sealed class UsageState(Guid installation, DesktopUpdateChannel channel, string message) : List<KeyValuePair<string, object?>>([
        new (InstallationAttribute, installation.ToString()),
        new (ChannelAttribute, channel.ToString().ToLowerInvariant()),
        new ("{OriginalFormat}", message),
    ])
    {
    }
}
