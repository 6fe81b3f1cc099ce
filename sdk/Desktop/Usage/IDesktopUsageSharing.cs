namespace Jalronor.Sdk.Desktop.Usage;

/// <summary>Reports the desktop's launch, and keeps the user's choice whether its usage is shared.</summary>
public interface IDesktopUsageSharing
{
    /// <summary>Watches what breaks, and reports the launch in the background.</summary>
    void Start();

    /// <summary>Reports the launch, logging a failure instead of throwing it.</summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>Reports the launch, throwing a failure.</summary>
    Task ReportStartAsync(CancellationToken cancellationToken);

    /// <summary>Gets whether the desktop shares its usage.</summary>
    ValueTask<bool> SharesAsync(CancellationToken cancellationToken);

    /// <summary>Chooses whether the desktop shares its usage.</summary>
    ValueTask ShareAsync(bool shares, CancellationToken cancellationToken);
}
