namespace Jalronor.Sdk.Application.Commands;

/// <summary>Marks a command the application runs for itself, which is not counted as a feature.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class NotCountedAsFeatureAttribute : Attribute;
