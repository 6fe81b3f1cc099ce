namespace Jalronor.Sdk.Desktop.Telemetry;

using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Queries;
using Microsoft.Extensions.Logging;

/// <summary>
/// The features the installation is used through, counted locally and reported once a minute.
/// </summary>
internal sealed partial class FeatureUsage(IDesktopSettingsStore store,
    IDesktopSettingsSection<DesktopTelemetrySettings> section, IDesktopUsageSink sink, TimeProvider time,
    ILogger<FeatureUsage> logger) : IAsyncDisposable
{
    /// <summary>
    /// How long the totals are kept before being reported, barring that the desktop closes sooner —
    /// which is why disposing flushes them.
    /// </summary>
    public static readonly TimeSpan Period = TimeSpan.FromMinutes(1);

    private readonly Lock _gate = new();

    private ConcurrentDictionary<string, int> _uses = new(StringComparer.Ordinal);

    private ITimer? _timer;

    /// <summary>
    /// Counts one use of the feature. A name that is empty, longer than 64 characters or not
    /// shaped like a feature name is dismissed. Uses are recorded as they happen and shared once a
    /// period, rather than sent one by one; the first of them arms the period that ends the batch,
    /// so a day the installation spends closed reports nothing. A use that arrives while a batch is
    /// on its way waits for the next one.
    /// </summary>
    public void Used(string feature)
    {
        // Names that are null, empty, longer than 64 or shaped otherwise are dropped silently,
        // which keeps arbitrary strings out of the report.
        if (feature == null || feature.Length is 0 or > 64 || !FeatureName().IsMatch(feature))
        {
            return;
        }
        lock (_gate)
        {
            // The count is an int and is reset each period, so it would only overflow after more
            // than two billion uses within a single minute.
            _uses.AddOrUpdate(feature, 1, static (_, count) => count + 1);
            // The timer is created only once, under the lock, and the first use arms it; after
            // that it fires every period, and a period with no uses returns early.
            _timer ??= time.CreateTimer(static state => ((FeatureUsage)state!).SendAsync(), this, Period, Period);
        }
    }

    /// <summary>
    /// Reports the recorded uses and starts the counting afresh, when the installation agreed to
    /// share and there are any. A batch that fails to send is dropped.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        ConcurrentDictionary<string, int> counted;
        lock (_gate)
        {
            // An empty batch sends nothing and also skips the settings reads.
            if (_uses.IsEmpty)
            {
                return;
            }
            // The dictionary is swapped under the lock, so a use that arrives during the send goes
            // into the new batch and is neither lost nor counted twice.
            counted = _uses;
            _uses = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        }
        try
        {
            var telemetry = await store.ReadSectionAsync(section, cancellationToken);
            // Without consent, or without an installation id, the batch is dropped rather than put
            // back, so counts from before consent are never sent.
            if (!telemetry.Shares || telemetry.Installation == Guid.Empty)
            {
                return;
            }
            var settings = await store.ReadAsync(cancellationToken);
            await sink.SendAsync(new FeatureUsageEvent()
            {
                Installation = telemetry.Installation,
                Channel = settings.UpdateChannel,
                Uses = new Dictionary<string, int>(counted, StringComparer.Ordinal),
            }, cancellationToken);
        }
        catch (Exception refused) when (refused is not OperationCanceledException and not OutOfMemoryException)
        {
            // Only the exception's type name is logged, not its message, and the batch is dropped
            // and not retried; cancellation and running out of memory still propagate.
            logger.LogInformation("The use of the features was not reported ({Refusal}).", refused.GetType().Name);
        }
    }

    /// <summary>
    /// Stops reporting and reports what is left, briefly — the desktop is closing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        ITimer? timer;
        lock (_gate)
        {
            // The timer is taken and cleared under the lock, so a later use would arm a new one
            // rather than reuse the one being disposed.
            timer = _timer;
            _timer = null;
        }
        if (timer != null)
        {
            // The timer is disposed before the final flush, so a tick cannot run alongside it.
            await timer.DisposeAsync();
        }
        // The final flush gets five seconds, so a slow or unreachable server cannot hold up the
        // app's shutdown.
        using var leaving = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await FlushAsync(leaving.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The timer's ticks flush with no token, and the HttpClient timeout alone is what bounds them.
    /// </summary>
    private Task SendAsync() => FlushAsync(CancellationToken.None);

    /// <summary>
    /// A feature name: lowercase segments separated by dots, each starting with a letter and made
    /// of letters, digits and dashes.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9-]*(\\.[a-z][a-z0-9-]*)*$", RegexOptions.CultureInvariant)]
    private static partial Regex FeatureName();
}
