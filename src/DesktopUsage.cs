using Jalronor.Sdk.Desktop.Settings;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>Shares the actual desktop's usage, launch after launch.</summary>
/// <remarks>
/// <para>Sharing is chosen through <see cref="DesktopTelemetrySettings"/>. It is measured with a signal rather than with a sample: one event at the start, and none when the desktop does not start. <see cref="DesktopErrors"/> watches what breaks on top of the start. Neither measures any duration nor any activity: thus nothing is measured continuously about the use of the desktop, and observing it changes nothing of what it does.</para>
/// <para>Every emitted event is composed here, explicitly, field after field, so that no event contains anything beyond what this type is documented to send.</para>
/// <para>When sharing is declined, no event is emitted.</para>
/// </remarks>
public sealed class DesktopUsage : IDesktopUsageSharing
{
    private readonly IDesktopSettingsStore _store;
    private readonly DesktopErrors _errors;
    private readonly IDesktopSettingsSection<DesktopTelemetrySettings> _section;
    private readonly IDesktopUsageSink _sink;
    private readonly ILogger<DesktopUsage> _logger;
    private readonly SemaphoreSlim _settingsGate = new(1, 1);

    /// <summary>
    /// Internal, so the desktop wires the store, section and sink itself, and callers only go
    /// through IDesktopUsageSharing.
    /// </summary>
    internal DesktopUsage (IDesktopSettingsStore store, DesktopErrors errors, IDesktopSettingsSection<DesktopTelemetrySettings> section, IDesktopUsageSink sink, ILogger<DesktopUsage> logger)
    {
        _store = store;
        _errors = errors;
        _section = section;
        _sink = sink;
        _logger = logger;
    }

    /// <summary>Starts the report of the launch, and watches what breaks afterwards.</summary>
    /// <remarks>
    /// The report shares the channel the desktop updates itself on. It is fired without waiting for it: the report is on a network, and waiting for it would keep the launch waiting for an acknowledgment it does not need.
    /// </remarks>
    public void Start ()
    {
        // Before anything else is reported: the reporting below is a network too, and could break just as well as anything else - in which case the failure report would start, too.
        _errors.Watch();

        // Discarded on purpose. StartAsync catches every failure except cancellation and running
        // out of memory, and CancellationToken.None never cancels, so the discarded task does not
        // fault on a refused report.
        _ = Task.Run(() => StartAsync(CancellationToken.None));
    }

    /// <summary>Reports the launch, in a task awaited for its end.</summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which observes the request to be cancelled.</param>
    /// <returns>A <see cref="Task"/> which completes once the launch is reported, or its failure logged.</returns>
    public async Task StartAsync (CancellationToken cancellationToken)
    {
        try
        {
            await ReportStartAsync(cancellationToken);
        }
        catch (Exception refusal) when (refusal is not OperationCanceledException and not OutOfMemoryException)
        {
            // Only the exception type is logged, not its message, so the log carries no settings
            // path or server reply.
            _logger.LogInformation("The start of the desktop was not reported ({Refusal}).", refusal.GetType().Name);
        }
    }

    /// <summary>Sends the event which reports the start of this installation of the desktop.</summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which observes the request to be cancelled.</param>
    /// <returns>A <see cref="Task"/> which completes once the event is acknowledged.</returns>
    /// <exception cref="IOException">Thrown when the settings could not be read nor updated.</exception>
    /// <exception cref="InvalidDataException">Thrown when the settings file is invalid.</exception>
    /// <exception cref="HttpRequestException">Thrown when the usage can not be sent, at all, or refused by the server.</exception>
    /// <exception cref="OperationCanceledException">Thrown when the request was cancelled.</exception>
    /// <remarks>
    /// The event is sent with its installation identifier and update channel only - neither a version, nor an operating system, nor a machine. And nothing is sent at all, when sharing is declined.
    /// </remarks>
    public async Task ReportStartAsync (CancellationToken cancellationToken)
    {
        DesktopTelemetrySettings settings;
        await _settingsGate.WaitAsync(cancellationToken);
        try
        {
            settings = await _store.ReadSectionAsync(_section, cancellationToken);

            // An empty identifier marks an installation whose start was never reported. One is drawn
            // and persisted even when sharing is declined, so the identifier never changes once the
            // user accepts later.
            if (settings.Installation == Guid.Empty)
            {
                settings = settings with { Installation = Guid.NewGuid() };

                // Written before sending, so a failed send does not draw a new identifier at the next
                // launch. If this write fails, nothing is sent and the next launch draws again.
                await _store.WriteSectionAsync(_section, settings, cancellationToken);
            }
        }
        finally
        {
            _settingsGate.Release();
        }

        // No event carries the identifier unless sharing is accepted.
        if (!settings.Shares)
        {
            return;
        }

        // The whole desktop settings are read only once sharing is accepted, because the channel
        // is needed only for the event.
        DesktopSettings desktop = await _store.ReadAsync(cancellationToken);

        // The event is built field by field here, so the only fields sent are the identifier and
        // the channel.
        await _sink.SendAsync(new DesktopUsageEvent
        {
            Installation = settings.Installation,
            Channel = desktop.UpdateChannel,
        }, cancellationToken);
    }

    /// <summary>Gets the value that indicates whether the desktop shares its usage, launch after launch.</summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which observes the request to be cancelled.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> which provides the value, once it is known.</returns>
    /// <exception cref="IOException">Thrown when the settings could not be read.</exception>
    /// <exception cref="InvalidDataException">Thrown when the settings are invalid.</exception>
    /// <exception cref="OperationCanceledException">Thrown when the request was cancelled.</exception>
    public async ValueTask<bool> SharesAsync (CancellationToken cancellationToken) => (await _store.ReadSectionAsync(_section, cancellationToken)).Shares;

    /// <summary>Chooses whether the desktop shares its usage, launch after launch.</summary>
    /// <param name="shares">The value which indicates whether the desktop shares its usage, launch after launch.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which observes the request to be cancelled.</param>
    /// <returns>A <see cref="ValueTask"/> which completes once the settings are updated.</returns>
    /// <exception cref="IOException">Thrown when the settings could not be read nor updated.</exception>
    /// <exception cref="InvalidDataException">Thrown when the settings are invalid.</exception>
    /// <exception cref="OperationCanceledException">Thrown when the update was cancelled.</exception>
    public async ValueTask ShareAsync (bool shares, CancellationToken cancellationToken)
    {
        // Read before writing so the identifier survives the change. Declining sharing keeps the
        // identifier, and accepting it again reuses the same one.
        await _settingsGate.WaitAsync(cancellationToken);
        try
        {
            DesktopTelemetrySettings settings = await _store.ReadSectionAsync(_section, cancellationToken);

            // The read and the write are one step with ReportStartAsync's, so an identifier it
            // draws is never overwritten with the empty one read here.
            await _store.WriteSectionAsync(_section, settings with { Shares = shares }, cancellationToken);
        }
        finally
        {
            _settingsGate.Release();
        }
    }
}
