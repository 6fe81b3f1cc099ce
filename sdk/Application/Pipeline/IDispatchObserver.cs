namespace Jalronor.Sdk.Application.Pipeline;

/// <summary>Told of every request the application's pipeline dispatches, before it is handled.</summary>
public interface IDispatchObserver
{
    /// <summary>Called as a request of the given type is dispatched.</summary>
    void Dispatching(Type request);
}
