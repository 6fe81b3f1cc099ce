namespace Jalronor.Sdk.Desktop.Telemetry;

using Jalronor.Sdk.Application.Pipeline;

/// <summary>
/// The observer that counts the features the desktop is used through.
/// </summary>
internal sealed class FeatureCountingObserver(FeatureUsage features) : IDispatchObserver
{
    /// <inheritdoc />
    public void Dispatching(Type request)
    {
        // Null means the request is not counted, either because it is plumbing or because it opted
        // out; the name is worked out once per type and then cached.
        var feature = FeatureNames.Of(request);
        if (feature != null)
        {
            features.Used(feature);
        }
    }
}
