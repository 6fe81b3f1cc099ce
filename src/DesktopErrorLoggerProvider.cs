using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>
/// Sends every error and above through the app's logger on to <see cref="DesktopErrors"/>,
/// so the ones the catch blocks already wrote down are reported too. Nothing has to change where
/// they are written.
/// </summary>
/// <param name="errors">
/// Called the first time a line is logged, not when the provider is built.
/// </param>
/// <remarks>
/// The telemetry types' own categories and OpenTelemetry's are left out, so that
/// reporting an error never logs an error that is reported in turn.
/// </remarks>
internal sealed class DesktopErrorLoggerProvider(Func<DesktopErrors> errors) : ILoggerProvider
{
    /// <summary>
    /// Full type names match the categories that ILogger&lt;T&gt; gives these types.
    /// </summary>
    private static readonly HashSet<string> Own = new(StringComparer.Ordinal)
    {
        typeof(DesktopUsage).FullName!,
        typeof(FeatureUsage).FullName!,
        typeof(DesktopErrors).FullName!
    };

    /// <summary>
    /// PublicationOnly may run the factory on several threads at once, but only one result is ever
    /// used.
    /// </summary>
    private readonly Lazy<DesktopErrors> _errors = new(errors, LazyThreadSafetyMode.PublicationOnly);

    /// <summary>
    /// This is an ordinal prefix match, so any category starting with "OpenTelemetry" is left out.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        Own.Contains(categoryName) || categoryName.StartsWith("OpenTelemetry", StringComparison.Ordinal)
            ? Silent.Instance
            : new ErrorLogger(_errors, categoryName);

    public void Dispose()
    {
    }

    private const string NoTemplate = "(no template)";

    /// <summary>Passes errors and above, with their message template, to <see cref="DesktopErrors"/>.</summary>
    private sealed class ErrorLogger(Lazy<DesktopErrors> errors, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Error and Critical only. Below that, Log returns before the template is read.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The unsubstituted message, names and all, so every caller kept together
            // regardless of what they put in it.
            var template = state is IReadOnlyList<KeyValuePair<string, object?>> parts
                ? parts.FirstOrDefault(value => value.Key == "{OriginalFormat}").Value as string ?? NoTemplate
                : NoTemplate;

            errors.Value.Record(category, template, exception);
        }
    }

    private sealed class Silent : ILogger
    {
        public static Silent Instance { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => false;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
        }
    }
}
