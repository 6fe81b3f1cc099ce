using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

public sealed class ErrorTests
{
    [Fact]
    public async Task Logged_errors_collapse_with_a_count_and_are_sent_each_minute()
    {
        await using var host = new DesktopHost();
        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var logger = host.Get<ILoggerFactory>().CreateLogger("Orders");

        for (var order = 0; order < 2; order++)
        {
            logger.LogError(Thrown(), "Saving {Order} failed", order);
        }

        // Advancing the fake clock by one period is what sends the collected errors; the test then
        // waits for two records, the launch and the error.
        host.Clock.Advance(DesktopErrors.Period);
        var error = (await host.ReceivedAsync(2))[1];

        Assert.Equal(("ERROR", "Saving {Order} failed"), (error.Severity, error.Body));
        Assert.Equal("Orders", error.Attributes["code.namespace"]);
        // Both calls share the message template and differ only in the order value, so they are
        // expected to collapse into one record with a count of 2.
        Assert.Equal("2", error.Attributes["jalronor.error.count"]);
        Assert.Equal(typeof(InvalidOperationException).FullName, error.Attributes["exception.type"]);
        Assert.Contains(nameof(Thrown), error.Attributes["exception.stacktrace"]);
    }

    [Fact]
    public async Task Own_and_OpenTelemetry_categories_and_lines_below_error_are_left_out()
    {
        await using var host = new DesktopHost();
        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var loggers = host.Get<ILoggerFactory>();

        // The category named after DesktopUsage and one under OpenTelemetry are expected to be
        // dropped even at error or critical level, and a warning is below error.
        loggers.CreateLogger(typeof(DesktopUsage).FullName!).LogError("Own");
        loggers.CreateLogger("OpenTelemetry.Exporter").LogCritical("Exporter's");
        loggers.CreateLogger("Orders").LogWarning("Only a warning");
        loggers.CreateLogger("Orders").LogError("Counted");
        // Flushing sends at once, without advancing the clock.
        await host.Get<DesktopErrors>().FlushAsync(default);

        Assert.Equal("Counted", Assert.Single(host.Receiver.Logs.Skip(1)).Body);
    }

    [Fact]
    public async Task At_most_twenty_different_errors_are_kept_a_period_while_repeats_still_count()
    {
        await using var host = new DesktopHost();
        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var errors = host.Get<DesktopErrors>();

        // The loop runs with <=, so it records one more different message than the limit; the last
        // one, Error {MostEachTime}, is the one expected to be dropped.
        for (var error = 0; error <= DesktopErrors.MostEachTime; error++)
        {
            errors.Record("Orders", $"Error {error}", exception: null);
        }

        // A repeat of a kept error still counts after the limit is reached, raising Error 0 to a
        // count of 2.
        errors.Record("Orders", "Error 0", exception: null);
        await errors.FlushAsync(default);
        var sent = host.Receiver.Logs.Skip(1).ToList();

        Assert.Equal(DesktopErrors.MostEachTime, sent.Count);
        Assert.DoesNotContain(sent, log => log.Body == $"Error {DesktopErrors.MostEachTime}");
        Assert.Equal("2", sent.Single(log => log.Body == "Error 0").Attributes["jalronor.error.count"]);
    }

    [Fact]
    public async Task After_Start_a_crash_on_the_UI_thread_is_sent_as_critical_and_an_unobserved_task_exception_as_an_error()
    {
        await using var host = new DesktopHost();
        host.Get<IDesktopUsageSharing>().Start();
        await host.ReceivedAsync(1);

        // Collecting garbage and waiting for finalizers makes the runtime raise
        // TaskScheduler.UnobservedTaskException for the abandoned faulted task.
        Abandon();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var context = SynchronizationContext.Current;
        // With this context, anything ReportCrash posts to the current context never runs, yet the
        // crash is still expected to be sent.
        SynchronizationContext.SetSynchronizationContext(new BlockedUiThread());
        host.Get<DesktopErrors>().ReportCrash(Thrown());
        // Putting the old context back keeps the blocked one from leaking into later code on this
        // thread.
        SynchronizationContext.SetSynchronizationContext(context);
        // Three records are awaited: the launch, the crash and the unobserved exception.
        var sent = (await host.ReceivedAsync(3)).Skip(1).ToList();

        var crash = Assert.Single(sent, log => log.Body == "Unhandled exception");
        Assert.Equal(("FATAL", typeof(ErrorTests).FullName), (crash.Severity, crash.Attributes["code.namespace"]));
        var unobserved = Assert.Single(sent, log => log.Body == "Unobserved task exception");
        Assert.Equal(("ERROR", typeof(TimeoutException).FullName), (unobserved.Severity, unobserved.Attributes["exception.type"]));
    }

    /// <summary>
    /// The exception is thrown and caught so it carries a stack trace naming Thrown; one that is
    /// only constructed has none.
    /// </summary>
    private static Exception Thrown()
    {
        try
        {
            throw new InvalidOperationException("Failed");
        }
        catch (InvalidOperationException thrown)
        {
            return thrown;
        }
    }

    /// <summary>A UI thread's context while the thread is blocked, reporting a crash: nothing posted to it runs.</summary>
    private sealed class BlockedUiThread : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
        }
    }

    /// <summary>Leaves a faulted task that nobody observes, for the collector to find.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Abandon() => _ = Task.FromException(new TimeoutException());
}
