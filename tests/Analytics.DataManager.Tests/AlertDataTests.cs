/*
 * Exercises the alert side of the data manager plugin. Each test starts its own PluginHost, saves
 * alerts through SaveAlertDatatypeAsync or AddRecordsAsync, and then checks both the plugin's read
 * methods and the raw rows returned by host.Query. The row ids asserted below start at 1 in every
 * test, so each host is expected to begin with empty tables. Alerts are built by Alert with fixed
 * times around Day and wrapped with their requesting apps by ForApps. Read-back alerts are new
 * objects, so they are compared field by field in AssertSameAlert.
 */
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;

namespace Analytics.DataManager.Tests;

public class AlertDataTests
{
    private static readonly DatatypeId Datatype = new("6f1c2a3b-0000-4000-8000-0000000000a1");
    private static readonly ClientAppId AppA = new("6f1c2a3b-0000-4000-8000-0000000000c1");
    private static readonly ClientAppId AppB = new("6f1c2a3b-0000-4000-8000-0000000000c2");
    private static readonly ClientAppId AppC = new("6f1c2a3b-0000-4000-8000-0000000000c3");
    /// <summary>
    /// Midnight UTC. Every alert from Alert runs from Day to Day plus one day, so each query window
    /// below either covers that day or starts after it.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2026, 1, 2, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// This is 05:04:05 at +02:00, which is 03:04:05 UTC. The first test expects the UTC text in
    /// Timestamp and the offset kept apart as 02:00:00 in TimeZoneOffset.
    /// </summary>
    private static readonly DateTimeOffset Timestamp = new(2026, 1, 2, 5, 4, 5, TimeSpan.FromHours(2));

    [Fact]
    public async Task Saving_alerts_stores_them_with_their_parameters_and_requesting_apps()
    {
        await using var host = await PluginHost.StartAsync();
        var alert = Alert("cpu?Guid=1");

        // One alert with two requesting apps should produce one AlertResults row and two link
        // rows.
        await host.Plugin.SaveAlertDatatypeAsync(Datatype, [(ForApps(alert, AppA, AppB), Parameters("90"))], CancellationToken.None);

        var row = Assert.Single(host.Query("SELECT Id, DatatypeId, ItemId, Timestamp, TimeZoneOffset, AlertId, AlertType, Parameters, FromTime, AlertScore, PluginId FROM AlertResults"));
        // The expected values in column order: Id 1, the UTC timestamp, the offset kept apart,
        // AlertType.Custom stored as the integer 2, the parameters serialized as JSON under
        // Values, FromTime as UTC text, the score 0.75 and the plugin id.
        Assert.Equal([1L, Datatype.ToString(), "cpu?Guid=1", "2026-01-02T03:04:05.0000000Z", "02:00:00", alert.AlertId.ToString(), 2L,
            """{"Values":{"threshold":"90"}}""", "2026-01-02T00:00:00.0000000Z", 0.75, alert.PluginId.ToString()], row);
        // There is one link row per requesting app, and each points at row 1. Ordering by
        // ClientAppId makes the comparison independent of insert order.
        Assert.Equal([[AppA.ToString(), 1L], [AppB.ToString(), 1L]], host.Query("SELECT ClientAppId, AlertResultsRowId FROM AlertRequestingAppIds ORDER BY ClientAppId"));
    }

    [Fact]
    public async Task Saved_alerts_come_back_with_their_row_ids_fields_and_parameters()
    {
        await using var host = await PluginHost.StartAsync();
        var full = Alert("cpu?Guid=1");
        var bare = Alert("cpu?Guid=2");
        // bare has no score and no blob, so the round trip must keep the nulls.
        bare.AlertScore = null;
        bare.SerializedBlob = null;
        // AddRecordsAsync returns how many rows it added, which is 2 here.
        Assert.Equal(2, await host.Plugin.AddRecordsAsync(Datatype, [(full, Parameters("90")), (bare, Parameters("80"))]));

        // Filtering by full's ItemId leaves only row 1. The tuple also carries the stored JSON
        // parameters.
        var (id, item, parameters) = Assert.Single(await host.Plugin.RetrieveSavedAlertDataWithIdsAsync(Datatype, full.ItemId, Day, Day.AddDays(1)).ToListAsync());
        Assert.Equal(1L, id);
        AssertSameAlert(full, item);
        Assert.Equal("""{"Values":{"threshold":"90"}}""", parameters);

        // ItemId.All drops the item filter. The rows are expected in id order, so all[1] is bare.
        var all = await host.Plugin.RetrieveSavedAlertDataWithIdsAsync(Datatype, ItemId.All, Day, Day.AddDays(1)).ToListAsync();
        Assert.Equal([1L, 2L], all.Select(a => a.Id));
        AssertSameAlert(bare, all[1].Datatype);
        // Both alerts have FromTime Day, and their ToTime equals this window's start, yet the
        // window must return neither.
        Assert.Empty(await host.Plugin.RetrieveSavedAlertDataWithIdsAsync(Datatype, ItemId.All, Day.AddDays(1), Day.AddDays(2)).ToListAsync());
    }

    [Fact]
    public async Task Alerts_for_a_client_come_back_with_all_their_requesting_apps()
    {
        await using var host = await PluginHost.StartAsync();
        var alert = Alert("cpu?Guid=1");
        await host.Plugin.SaveAlertDatatypeAsync(Datatype, [(ForApps(alert, AppA, AppB), Parameters("90"))], CancellationToken.None);

        // Asking as AppA returns the alert together with every app that requested it, joined by
        // commas. The order of those apps is not fixed, hence Order before comparing.
        var (item, apps) = Assert.Single(await host.Plugin.RetrieveSavedAlertDataForClientAsync(AppA, Datatype, alert.ItemId, Day, Day.AddDays(1), CancellationToken.None).ToListAsync());
        AssertSameAlert(alert, item);
        Assert.Equal([AppA.ToString(), AppB.ToString()], apps.Split(',').Order());
        // AppC never requested the alert, so it gets nothing.
        Assert.Empty(await host.Plugin.RetrieveSavedAlertDataForClientAsync(AppC, Datatype, alert.ItemId, Day, Day.AddDays(1), CancellationToken.None).ToListAsync());
    }

    [Fact]
    public async Task Daily_alerts_are_those_from_the_start_of_the_day_to_the_end_of_the_period()
    {
        await using var host = await PluginHost.StartAsync();
        var today = Alert("cpu?Guid=1");
        var yesterday = Alert("cpu?Guid=2");
        // yesterday starts a day before Day.
        yesterday.FromTime = Day.AddDays(-1);
        var later = Alert("cpu?Guid=3");
        // later starts two hours into Day.
        later.FromTime = Day.AddHours(2);
        var beyond = Alert("cpu?Guid=4");
        // beyond ends two days after Day, which is past the window's end.
        beyond.ToTime = Day.AddDays(2);
        await host.Plugin.SaveAlertDatatypeAsync(Datatype, [(ForApps(today, AppA), Parameters("90")), (ForApps(yesterday, AppB), Parameters("90")),
            (ForApps(later, AppB), Parameters("90")), (ForApps(beyond, AppA), Parameters("90"))], CancellationToken.None);

        // The window starts at 13:00 on Day, yet today (from midnight) and later (from 02:00) are
        // expected back. The start therefore counts from the beginning of that day. yesterday
        // starts before the day, and beyond ends after the window.
        var daily = await host.Plugin.LoadDailyAlertDataAsync(Datatype, Day.AddHours(13), Day.AddDays(1), CancellationToken.None).ToListAsync();
        Assert.Equal(2, daily.Count);
        AssertSameAlert(today, daily[0].Item1);
        AssertSameAlert(later, daily[1].Item1);
        // Item2 holds each alert's requesting app, in the order the alerts were saved.
        Assert.Equal([AppA.ToString(), AppB.ToString()], daily.Select(d => d.Item2));
    }

    [Fact]
    public async Task Updating_alerts_links_the_summarized_client_or_else_all_clients_once()
    {
        await using var host = await PluginHost.StartAsync();
        await host.Plugin.AddRecordsAsync(Datatype, [(Alert("cpu?Guid=1"), Parameters("90")), (Alert("cpu?Guid=2"), Parameters("90"))]);
        // Read in id order, so saved[0] is row 1 and saved[1] is row 2.
        var saved = await host.Plugin.RetrieveSavedAlertDataWithIdsAsync(Datatype, ItemId.All, Day, Day.AddDays(1)).Select(a => a.Datatype).ToListAsync();
        // The first link names a summarized client and the second does not, so the two branches of
        // the update are both covered.
        ItemAndAppIds<IAlertDatatypeItem>[] links =
            [new() { Item = saved[0], ClientAppIds = [AppA, AppB], SummarizedClientAppId = AppC }, ForApps(saved[1], AppA, AppB)];

        await host.Plugin.UpdateAlertsWithClientAppIdAsync(links, CancellationToken.None);
        // The same update runs twice, so it must not add duplicate link rows.
        await host.Plugin.UpdateAlertsWithClientAppIdAsync(links, CancellationToken.None);

        // Row 1 gets only AppC, the summarized client, and none of its listed apps. Row 2 gets
        // each listed app. The second run added nothing.
        Assert.Equal([[1L, AppC.ToString()], [2L, AppA.ToString()], [2L, AppB.ToString()]],
            host.Query("SELECT AlertResultsRowId, ClientAppId FROM AlertRequestingAppIds ORDER BY AlertResultsRowId, ClientAppId"));
    }

    [Fact]
    public async Task Collection_and_analysis_rows_are_referenced_by_the_alert()
    {
        await using var host = await PluginHost.StartAsync();
        var alertId = new AlertId(Guid.NewGuid());

        // Each type name picks a table: collection items go to InstrumentationResults and analysis
        // items to AnalysisResults. The call returns the number of references added.
        Assert.Equal(2, await host.Plugin.AddCollectionAndAnalysisAlertIdsAsync(alertId, [("ICollectionDatatypeItem", 7), ("IAnalysisDatatypeItem", 8)], CancellationToken.None));

        Assert.Equal([[alertId.ToString(), "InstrumentationResults", 7L], [alertId.ToString(), "AnalysisResults", 8L]],
            host.Query("SELECT AlertId, TableName, ResultsRowId FROM AlertIdsReference ORDER BY ResultsRowId"));
        // An alert item type maps to no table and is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Plugin.AddCollectionAndAnalysisAlertIdsAsync(alertId, [("IAlertDatatypeItem", 9)], CancellationToken.None));
    }

    [Fact]
    public async Task An_alert_the_store_refuses_fails_the_save()
    {
        await using var host = await PluginHost.StartAsync();
        var alert = Alert("cpu?Guid=1");
        // A null AlertId is a row the store refuses.
        alert.AlertId = null!;

        // The failure surfaces as DtpException, and AlertResults is left without any row.
        await Assert.ThrowsAsync<DtpException>(() => host.Plugin.AddRecordsAsync(Datatype, [(alert, Parameters("90"))]));
        Assert.Empty(host.Query("SELECT * FROM AlertResults"));
    }

    [Fact]
    public async Task Stream_alerts_are_exported_with_their_reports()
    {
        await using var host = await PluginHost.StartAsync();
        var (full, bare) = (Guid.NewGuid(), Guid.NewGuid());
        // StreamAlerts rows are seeded directly. full fills every column and bare leaves the
        // optional ones null. The third row belongs to AppB, and the fourth was received a day
        // later, outside the window.
        host.Query($"""
            INSERT INTO StreamAlerts (AlertId, ClientAppId, DatatypeId, ItemId, EventName, Parameters, Details, SourceReported, ReportedTime, Source, SourceResults,
                FailureProbability, FailureDescription, RemainingUsefulness, RemainingUsefulnessDescription) VALUES
            ('{full}', '{AppA}', '{Datatype}', 'disk?Guid=1', 'SmartError', 'p', 'd', '2026-01-02T03:00:00.0000000Z', '2026-01-02T03:04:05.0000000Z', 'smart', 'r', 40, 'worn', 60, 'ok'),
            ('{bare}', '{AppA}', '{Datatype}', 'disk?Guid=2', NULL, NULL, NULL, '2026-01-02T03:00:00.0000000Z', '2026-01-02T04:00:00.0000000Z', NULL, NULL, NULL, NULL, NULL, NULL),
            ('{Guid.NewGuid()}', '{AppB}', '{Datatype}', 'disk?Guid=1', 'e', 'p', 'd', '2026-01-02T03:00:00.0000000Z', '2026-01-02T03:04:05.0000000Z', 's', 'r', 1, 'f', 1, 'u'),
            ('{Guid.NewGuid()}', '{AppA}', '{Datatype}', 'disk?Guid=1', 'e', 'p', 'd', '2026-01-02T03:00:00.0000000Z', '2026-01-03T03:04:05.0000000Z', 's', 'r', 1, 'f', 1, 'u')
            """);

        // Only full matches AppA, the item and the window.
        var (item, report) = Assert.Single(await host.Plugin.StreamAlertsExportAsync(Day, Day.AddDays(1), AppA, Datatype, new ItemId("disk?Guid=1")).ToListAsync());
        // The stream alert's id comes back as LogSearchAlertId on the concrete AlertDatatypeItem.
        Assert.Equal((new LogSearchAlertId(full), "disk?Guid=1"), (((AlertDatatypeItem)item).LogSearchAlertId, item.ItemId.Value));
        // The report has one field per line, the times are rendered with an explicit +00:00
        // offset, and the text ends with a newline. ReplaceLineEndings makes the comparison
        // independent of the platform's newline.
        Assert.Equal($"""
            Alert: {full}
            Client: {AppA}
            Datatype: {Datatype}
            Item: disk?Guid=1
            Event: SmartError
            Source: smart reported 2026-01-02T03:00:00.0000000+00:00, received 2026-01-02T03:04:05.0000000+00:00
            Source results: r
            Parameters: p
            Details: d
            Failure probability: 40% worn
            Remaining usefulness: 60% ok

            """, report.ReplaceLineEndings("\n"));

        // With ItemId.All, bare is included and comes second.
        var all = await host.Plugin.StreamAlertsExportAsync(Day, Day.AddDays(1), AppA, Datatype, ItemId.All).ToListAsync();
        Assert.Equal(["disk?Guid=1", "disk?Guid=2"], all.Select(a => a.Item.ItemId.Value));
        Assert.StartsWith($"Alert: {bare}", all[1].ReportContent);
        // bare's failure columns are null, so its report leaves out those lines.
        Assert.DoesNotContain("Failure probability", all[1].ReportContent);
    }

    /// <summary>
    /// Every field is filled so that a round trip checks each column. A fresh AlertId and PluginId
    /// keep alerts apart, and both detail lists hold one entry keyed by Datatype.
    /// </summary>
    private static AlertDatatypeItem Alert(string itemId) => new()
    {
        ItemId = new ItemId(itemId),
        Timestamp = Timestamp,
        SerializedBlob = [1, 2, 3],
        AlertId = new AlertId(Guid.NewGuid()),
        AlertType = AlertType.Custom,
        FromTime = Day,
        ToTime = Day.AddDays(1),
        AlertScore = 0.75,
        InputQuality = 0.5,
        CollectionDetails = [(Datatype, new CollectionInfo(Day, Day.AddHours(1)))],
        AnalysisDetails = [(Datatype, new AnalysisInfo(new AnalysisId(Guid.NewGuid()), Day.AddHours(2)))],
        PluginId = Guid.NewGuid(),
        PluginVersion = new Version(1, 2, 3, 4)
    };

    /// <summary>
    /// A single threshold entry, which serializes to the Values JSON asserted above.
    /// </summary>
    private static AlertParameters Parameters(string threshold) => new(new Dictionary<string, string> { ["threshold"] = threshold });

    /// <summary>
    /// Wraps an item with the apps that requested it, leaving SummarizedClientAppId unset.
    /// </summary>
    private static ItemAndAppIds<IAlertDatatypeItem> ForApps(IAlertDatatypeItem item, params ClientAppId[] apps) => new() { Item = item, ClientAppIds = apps };

    /// <summary>
    /// DateTimeOffset equality compares only the instant, so the offset is compared separately to
    /// check that it survives.
    /// </summary>
    private static void AssertSameAlert(IAlertDatatypeItem expected, IAlertDatatypeItem actual)
    {
        Assert.Equal((expected.ItemId, expected.Timestamp, expected.Timestamp.Offset, expected.AlertId, expected.AlertType),
            (actual.ItemId, actual.Timestamp, actual.Timestamp.Offset, actual.AlertId, actual.AlertType));
        // The arrays and lists are compared apart from the tuples, because Assert.Equal compares
        // sequence contents, while tuple equality would compare these by reference.
        Assert.Equal(expected.SerializedBlob, actual.SerializedBlob);
        Assert.Equal((expected.FromTime, expected.ToTime, expected.AlertScore, expected.InputQuality, expected.PluginId, expected.PluginVersion),
            (actual.FromTime, actual.ToTime, actual.AlertScore, actual.InputQuality, actual.PluginId, actual.PluginVersion));
        Assert.Equal(expected.CollectionDetails, actual.CollectionDetails);
        Assert.Equal(expected.AnalysisDetails, actual.AnalysisDetails);
    }
}
