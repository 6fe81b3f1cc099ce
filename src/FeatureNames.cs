namespace Jalronor.Sdk.Desktop.Telemetry;

using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Queries;

/// <summary>
/// The names the features are counted under.
/// </summary>
internal static class FeatureNames
{
    /// <summary>
    /// The cache holds null too, so a type that is not a feature is inspected by reflection only
    /// once; it grows by one entry per request type dispatched.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string?> Known = new();

    /// <summary>
    /// Returns the name the request counts under — its kebab-cased type name — when it is one of
    /// the application's features; <c>null</c> otherwise. Every command is one unless it opts out,
    /// and no other request is unless it opts in.
    /// <code>
    /// ConvertCommand            → convert-command
    /// ShowLatestUpdateQuery     → show-latest-update-query
    /// MakeReceiptPdfCommand     → make-receipt-pdf-command
    /// AddAccountCommand&lt;T&gt;      → add-account-command
    /// </code>
    /// </summary>
    public static string? Of(Type request) => Known.GetOrAdd(request, type => IsFeature(type) ? Kebab(type) : null);

    /// <summary>
    /// Whether the request is one of the application's features and not a piece of its plumbing
    /// the application runs for itself.
    /// </summary>
    private static bool IsFeature(Type type)
        => type.GetInterfaces().Any(contract => contract == typeof(ICommand) || contract.IsGenericType &&
              (contract.GetGenericTypeDefinition() == typeof(ICommand<>)
              || contract.GetGenericTypeDefinition() == typeof(IStreamCommand<>)))
            ? type.GetCustomAttribute<NotCountedAsFeatureAttribute>() == null
            : type.GetCustomAttribute<CountedAsFeatureAttribute>() != null;

    /// <summary>
    /// The kebab-cased name of the type, without its generic arity: an uppercase letter starts a
    /// new word when it follows a lowercase letter, or when it is followed by one, which ends an
    /// acronym.
    /// </summary>
    private static string Kebab(Type type)
    {
        var name = type.Name;
        // A generic type's name ends in a backtick and its arity, for example
        // "AddAccountCommand`1", and both are cut so that every closed form counts under one name.
        var suffix = name.IndexOf('`', StringComparison.Ordinal);
        if (suffix >= 0)
        {
            name = name[..suffix];
        }
        var kebab = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var current = name[i];
            // An uppercase letter starts a word after a lowercase letter, as the C in
            // "ConvertCommand", or before one, as the P in "MakeReceiptPDFCommand"; an acronym's
            // inner letters stay joined, so "PDF" becomes "pdf".
            if (char.IsUpper(current) && i > 0
                && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
            {
                kebab.Append('-');
            }
            // The invariant lowering keeps the name from depending on the machine's culture, so it
            // can still match the feature-name pattern.
            kebab.Append(char.ToLowerInvariant(current));
        }
        return kebab.ToString();
    }
}
