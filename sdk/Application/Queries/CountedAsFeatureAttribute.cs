namespace Jalronor.Sdk.Application.Queries;

/// <summary>Marks a request that is not a command but is counted as a feature all the same.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class CountedAsFeatureAttribute : Attribute;
