using System.Text;
using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Desktop.Updates;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>
/// Collects errors and sends them together once a minute. A failed send
/// throws nothing.
/// </summary>
/// <remarks>
/// Shaped like <see cref="DesktopUsage"/> and sent through the same sink. Only errors
/// and crashes are kept. Errors in the same place collapse into one with a
/// count. The first <see cref="MostEachTime"/> different ones are kept, the rest are
/// dropped.
/// </remarks>
internal sealed class DesktopErrors : IAsyncDisposable
{
    /// <summary>Again after a minute.</summary>
    public static readonly TimeSpan Period = TimeSpan.FromMinutes(1);

    /// <summary>How many different errors one installation keeps in a period.</summary>
    public const int MostEachTime = 20;

    private const int LongestTrace = 8 * 1024;
    private static readonly TimeSpan CrashWait = TimeSpan.FromSeconds(3);

    private readonly IDesktopSettingsStore _store;
    private readonly IDesktopSettingsSection<DesktopTelemetrySettings> _section;
    private readonly IDesktopUsageSink _sink;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private Dictionary<string, DesktopError> _errors = new(StringComparer.Ordinal);
    private ITimer? _timer;
    private bool _watching;

    internal DesktopErrors(IDesktopSettingsStore store, IDesktopSettingsSection<DesktopTelemetrySettings> section, IDesktopUsageSink sink, TimeProvider time)
    {
        _store = store;
        _section = section;
        _sink = sink;
        _time = time;
    }

    /// <summary>Called for every error and above. Nothing is sent here.</summary>
    public void Record(string category, string template, Exception? exception) =>
        Keep(category, template, exception, fatal: false);

    /// <summary>Called for an exception nothing caught, just before the process gives up.</summary>
    public void ReportCrash(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The category is the type of the method that threw, or "Unhandled" when that is not
        // known.
        Keep(exception.TargetSite?.DeclaringType?.FullName ?? "Unhandled", "Unhandled exception", exception, fatal: true);

        // The process ends after this, so wait a little for the send.
        using var wait = new CancellationTokenSource(CrashWait);
        // Both the token and Wait stop after three seconds, so a slow send cannot hold up the
        // ending process for long. The send runs on the pool, so its awaits never wait for a
        // UI thread that is blocked here.
        Task.Run(() => FlushAsync(wait.Token)).Wait(CrashWait);
    }

    /// <summary>Hooks unhandled and unobserved exceptions. Only the first call does anything.</summary>
    public void Watch()
    {
        lock (_gate)
        {
            if (_watching)
            {
                return;
            }

            _watching = true;
        }

        // The handlers are never removed. The lock only guards the flag, so a second call returns
        // before subscribing again.
        AppDomain.CurrentDomain.UnhandledException += (_, unhandled) =>
        {
            if (unhandled.ExceptionObject is Exception exception)
            {
                ReportCrash(exception);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, unobserved) =>
            Keep("Unobserved", "Unobserved task exception", unobserved.Exception.InnerException ?? unobserved.Exception, fatal: false);
    }

    /// <summary>Sends whatever is waiting, with the installation. Does nothing when there is nothing to send.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        Dictionary<string, DesktopError> kept;

        lock (_gate)
        {
            // With nothing waiting, the settings are never read.
            if (_errors.Count == 0)
            {
                return;
            }

            // The dictionary is swapped under the lock so errors recorded during the send go into
            // the new one. The taken errors are gone even if the send fails or sharing is off.
            kept = _errors;
            _errors = new Dictionary<string, DesktopError>(StringComparer.Ordinal);
        }

        try
        {
            var telemetry = await _store.ReadSectionAsync(_section, cancellationToken);
            // When sharing is off or there is no installation id yet, the taken errors are dropped
            // rather than kept for later.
            if (!telemetry.Shares || telemetry.Installation == Guid.Empty)
            {
                return;
            }

            var settings = await _store.ReadAsync(cancellationToken);
            await _sink.SendAsync(new DesktopErrorEvent { Installation = telemetry.Installation, Channel = settings.UpdateChannel, Errors = [.. kept.Values] }, cancellationToken);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // There is nowhere to write this that is not this.
        }
    }

    public async ValueTask DisposeAsync()
    {
        ITimer? timer;

        lock (_gate)
        {
            // The timer is taken and cleared under the lock, so only one caller disposes it.
            timer = _timer;
            _timer = null;
        }

        if (timer is not null)
        {
            await timer.DisposeAsync();
        }

        using var leaving = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await FlushAsync(leaving.Token).ConfigureAwait(false);
    }

    private static string TraceOf(Exception exception)
    {
        var builder = new StringBuilder();
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (builder.Length > 0)
            {
                builder.Append(" ---> ");
            }

            builder.AppendLine(current.GetType().FullName).AppendLine(current.StackTrace);
        }

        // A cut trace keeps exactly 8192 characters, trailing newline included. A shorter trace
        // has its last newline trimmed.
        return builder.Length > LongestTrace ? builder.ToString(0, LongestTrace) : builder.ToString().TrimEnd();
    }

    private void Keep(string category, string template, Exception? exception, bool fatal)
    {
        var type = exception?.GetType().FullName;
        var trace = exception is null ? null : TraceOf(exception);
        // Including the trace means one template thrown from different places is kept as separate
        // errors.
        var key = $"{category}\n{template}\n{trace}";

        lock (_gate)
        {
            if (_errors.TryGetValue(key, out var existing))
            {
                // Repeats are counted even once the limit is reached. A group stays fatal once any
                // of its errors was.
                _errors[key] = existing with { Count = existing.Count + 1, Fatal = existing.Fatal || fatal };
            }
            else if (_errors.Count < MostEachTime)
            {
                _errors[key] = new DesktopError { Category = category, Template = template, ExceptionType = type, StackTrace = trace, Count = 1, Fatal = fatal };
            }

            // The first recorded error starts the timer, which then flushes every minute. The
            // returned task is ignored, and FlushAsync throws nothing except OutOfMemoryException.
            _timer ??= _time.CreateTimer(static state => ((DesktopErrors)state!).FlushAsync(CancellationToken.None), this, Period, Period);
        }
    }
}
