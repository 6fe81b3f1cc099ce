using System.Threading;
using System.Threading.Tasks;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>
/// Where desktop telemetry is delivered.
/// </summary>
/// <remarks>
/// <para>
/// The lifecycle event is a <see cref="DesktopUsageEvent"/>; per-feature and per-error events are
/// <see cref="FeatureUsageEvent"/> and <see cref="DesktopErrorEvent"/>.
/// </para>
/// </remarks>
internal interface IDesktopUsageSink
{
    /// <summary>Sends one usage event.</summary>
    Task SendAsync(DesktopUsageEvent started, CancellationToken cancellationToken);

    /// <summary>Sends one feature usage event.</summary>
    Task SendAsync(FeatureUsageEvent used, CancellationToken cancellationToken);

    /// <summary>Sends one error event.</summary>
    Task SendAsync(DesktopErrorEvent failed, CancellationToken cancellationToken);
}
