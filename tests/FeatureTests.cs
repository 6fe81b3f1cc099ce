/*
 * Checks that a request type passed to every registered IDispatchObserver is counted as a feature
 * and sent one period after first use. It also checks how FeatureNames.Of turns a request type
 * into a lowercase hyphenated name or null, and that names breaking the pattern are dropped.
 */
using Jalronor.Sdk.Application.Pipeline;
using Jalronor.Sdk.Desktop.Usage;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Desktop.Telemetry.Tests;

public sealed class FeatureTests
{
    [Fact]
    public async Task Dispatched_features_are_counted_and_sent_a_minute_after_the_first_use()
    {
        await using var host = new DesktopHost();
        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);

        // MakeReceiptPDFCommand twice gives a count of 2; the opted-out command and the plain
        // query give nothing. Three records are expected: the launch, then one for each counted
        // feature.
        Type[] requests = [typeof(MakeReceiptPDFCommand), typeof(MakeReceiptPDFCommand), typeof(RefreshCacheCommand), typeof(ShowLatestUpdateQuery), typeof(ListAccountsQuery)];
        foreach (var request in requests)
        {
            foreach (var observer in host.Services.GetServices<IDispatchObserver>())
            {
                observer.Dispatching(request);
            }
        }

        host.Clock.Advance(FeatureUsage.Period);
        var used = (await host.ReceivedAsync(3)).Skip(1).ToList();

        Assert.All(used, log => Assert.Equal("Feature used", log.Body));
        Assert.Equal(
            new Dictionary<string, string> { ["make-receipt-pdf-command"] = "2", ["show-latest-update-query"] = "1" },
            used.ToDictionary(log => log.Attributes["jalronor.feature"], log => log.Attributes["jalronor.feature.count"]));
    }

    [Theory]
    [InlineData(typeof(MakeReceiptPDFCommand), "make-receipt-pdf-command")]
    [InlineData(typeof(AddAccountCommand<int>), "add-account-command")]
    [InlineData(typeof(StreamRowsCommand), "stream-rows-command")]
    [InlineData(typeof(RefreshCacheCommand), null)]
    [InlineData(typeof(ShowLatestUpdateQuery), "show-latest-update-query")]
    [InlineData(typeof(ListAccountsQuery), null)]
    public void Commands_count_unless_opted_out_and_other_requests_when_opted_in(Type request, string? name) =>
        Assert.Equal(name, FeatureNames.Of(request));

    [Fact]
    public async Task A_name_breaking_the_pattern_or_over_64_characters_is_dropped()
    {
        await using var host = new DesktopHost();
        await host.Get<IDesktopUsageSharing>().ReportStartAsync(default);
        var features = host.Get<FeatureUsage>();

        features.Used("Not A Name");
        // 65 characters, one over the limit of 64.
        features.Used(new string('a', 65));
        features.Used("kept");
        await features.FlushAsync(default);

        Assert.Equal("kept", Assert.Single(host.Receiver.Logs.Skip(1)).Attributes["jalronor.feature"]);
    }
}
