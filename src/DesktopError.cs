namespace Jalronor.Sdk.Desktop.Telemetry;

/// <summary>One logged error with how many times it occurred.</summary>
internal sealed record DesktopError
{
    public required string Category { get; init; }

    public required string Template { get; init; }

    public required string? ExceptionType { get; init; }

    /// <summary>
    /// Null when no exception was logged; otherwise every exception's type and trace, joined by "
    /// ---&gt; ", at most 8192 characters.
    /// </summary>
    public required string? StackTrace { get; init; }

    public required int Count { get; init; }

    public required bool Fatal { get; init; }
}
