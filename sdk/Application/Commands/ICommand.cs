namespace Jalronor.Sdk.Application.Commands;

/// <summary>A request that changes something and returns nothing.</summary>
public interface ICommand;

/// <summary>A request that changes something and returns a result.</summary>
/// <typeparam name="TResult">The type of the result.</typeparam>
public interface ICommand<TResult>;

/// <summary>A request that changes something and streams its items.</summary>
/// <typeparam name="TItem">The type of the items.</typeparam>
public interface IStreamCommand<TItem>;
