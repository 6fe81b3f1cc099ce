/*
 * Request types for the feature tests: commands of each command interface, one opted out, one
 * query opted in and one left plain.
 */
using Jalronor.Sdk.Application.Commands;
using Jalronor.Sdk.Application.Queries;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

internal sealed record MakeReceiptPDFCommand : ICommand;

internal sealed record AddAccountCommand<T> : ICommand<T>;

internal sealed record StreamRowsCommand : IStreamCommand<int>;

[NotCountedAsFeature]
internal sealed record RefreshCacheCommand : ICommand;

[CountedAsFeature]
internal sealed record ShowLatestUpdateQuery;

internal sealed record ListAccountsQuery;
