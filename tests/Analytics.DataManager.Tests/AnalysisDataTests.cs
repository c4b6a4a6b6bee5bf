/*
 * Exercises the analysis side of the data manager plugin. It covers saving results with their
 * requesting apps, raising DataStreamed for saved items, reading back by item, period, day and
 * client, linking rows to clients and analyses, and reading analysis item events. Each test starts
 * its own PluginHost. Items get fresh ids from NewItemId and AnalysisId, and raw rows are checked
 * with host.Query, through RowId for an item's AnalysisResults id and Links for the rows linked to
 * a client. Read-back items are mostly compared by AnalysisId through Ids.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.DataManager.Interfaces.Exceptions;
using Torritix.TechHub.DataManager.Interfaces.Models;
using Torritix.TechHub.Sdk.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

namespace Analytics.DataManager.Tests;

public class AnalysisDataTests
{
    private static readonly DatatypeId Cpu = new(Guid.NewGuid());
    private static readonly ClientAppId Client1 = Guid.NewGuid(), Client2 = Guid.NewGuid();
    /// <summary>
    /// Noon is 10:00 UTC. From and To reach six hours either side, so items stamped at Noon or an
    /// hour later fall inside, and items a day later fall outside.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 1, 2, 12, 0, 0, TimeSpan.FromHours(2));
    private static readonly DateTimeOffset From = Noon.AddHours(-6), To = Noon.AddHours(6);
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Saving_analysis_data_writes_results_and_requesting_apps_and_streams_them()
    {
        await using var host = await PluginHost.StartAsync();
        var (a, b) = (Item(NewItemId(), Noon), Item(NewItemId(), Noon));
        // Events can arrive after the save returns, so they are gathered in a concurrent queue,
        // and both completes once two have come in.
        var streamed = new ConcurrentQueue<StreamedDataEventArgs>();
        var both = new TaskCompletionSource();
        host.Plugin.DataStreamed += (_, e) => { streamed.Enqueue(e); if (streamed.Count == 2) both.TrySetResult(); };

        await host.Plugin.SaveAnalysisDatatypeAsync(Cpu, [For(a, Client1, Client2), For(b, Client1)], None);

        // Client1 requested both items and Client2 only a. Links returns the linked row ids in
        // ascending order.
        Assert.Equal(new[] { RowId(host, a), RowId(host, b) }, Links(host, Client1));
        Assert.Equal(new[] { RowId(host, a) }, Links(host, Client2));
        // Waits up to ten seconds for the second event rather than relying on when the save
        // returned.
        await both.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Each event carries the datatype, the item id and exactly one item, and the events are
        // expected in saving order.
        Assert.Equal(new[] { (Cpu, a.ItemId, (IDatatypeItem)a), (Cpu, b.ItemId, b) }, streamed.Select(e => (e.DatatypeId, e.ItemId, Assert.Single(e.Items))));
    }

    [Fact]
    public async Task Cancelling_after_the_save_has_returned_stops_the_streaming()
    {
        await using var host = await PluginHost.StartAsync();
        using var caller = new CancellationTokenSource();
        var saved = new TaskCompletionSource();
        var streamed = new ConcurrentQueue<StreamedDataEventArgs>();
        // The handler blocks until the save has returned, then records its event and cancels the
        // caller's token. With two items saved, only one event may ever be recorded.
        host.Plugin.DataStreamed += (_, e) => { saved.Task.Wait(); streamed.Enqueue(e); caller.Cancel(); };

        await host.Plugin.SaveAnalysisDatatypeAsync(Cpu, [For(Item(NewItemId(), Noon), Client1), For(Item(NewItemId(), Noon), Client1)], caller.Token);
        // saved is completed only after the save has returned, which releases the blocked first
        // handler.
        saved.SetResult();

        // Leaves a second event time to arrive before the count is checked.
        await Task.Delay(TimeSpan.FromSeconds(1));
        Assert.Single(streamed);
    }

    [Fact]
    public async Task Saving_nothing_or_a_row_the_store_refuses_adds_no_row()
    {
        await using var host = await PluginHost.StartAsync();
        var broken = Item(NewItemId(), Noon);
        // A null AnalysisId is a row the store refuses.
        broken.AnalysisId = null!;

        // An empty list saves nothing and does not throw.
        await host.Plugin.SaveAnalysisDatatypeAsync(Cpu, [], None);
        await Assert.ThrowsAsync<DtpException>(() => host.Plugin.AddRecordsAsync(Cpu, [broken]));
        Assert.Empty(host.Query("SELECT * FROM AnalysisResults"));
    }

    [Fact]
    public async Task Saved_analysis_data_is_read_back_for_one_or_all_items_in_the_period()
    {
        await using var host = await PluginHost.StartAsync();
        var (a, b) = (Item(NewItemId(), Noon), Item(NewItemId(), Noon.AddHours(1)));
        // b is added before a, yet the reads below expect a (Noon) ahead of b (Noon plus one
        // hour).
        Assert.Equal(2, await host.Plugin.AddRecordsAsync(Cpu, [b, a]));
        // The same item a day later lies outside From..To.
        await host.Plugin.AddRecordsAsync(Cpu, [Item(a.ItemId, Noon.AddDays(1))]);
        // The same item and time under another datatype must not show up in the Cpu reads.
        await host.Plugin.AddRecordsAsync(new DatatypeId(Guid.NewGuid()), [Item(a.ItemId, Noon)]);
        // The same plugin seen through IDataManager, whose WithIds results expose Id instead of
        // the tuple's rowId.
        IDataManager manager = host.Plugin;

        var one = await host.Plugin.RetrieveSavedAnalysisDataWithIdsAsync(Cpu, a.ItemId, From, To, None).SingleAsync();
        Assert.Equal((RowId(host, a), a.AnalysisId), (one.rowId, one.item.AnalysisId));
        Assert.Equal(Ids(a, b), Ids(await host.Plugin.RetrieveSavedAnalysisDataAsync(Cpu, ItemId.All, From, To, None).ToArrayAsync()));
        Assert.Equal(RowId(host, a), (await manager.RetrieveSavedAnalysisDataWithIdsAsync(Cpu, a.ItemId, From, To, None).SingleAsync()).Id);
        Assert.Equal(2, await manager.RetrieveSavedAnalysisDataWithIdsAsync(Cpu, ItemId.All, From, To, None).CountAsync());
    }

    [Fact]
    public async Task Reading_datatype_items_returns_every_saved_field_with_the_row_id()
    {
        await using var host = await PluginHost.StartAsync();
        var a = Item(NewItemId(), Noon);
        // Noon minus one hour is 09:00 UTC, shown as 04:00 at -05:00. The read must return that
        // offset and not only the instant.
        var b = Item(NewItemId(), Noon.AddHours(-1).ToOffset(TimeSpan.FromHours(-5)));
        (b.AnalysisScore, b.SerializedBlob) = (null, null);
        await host.Plugin.AddRecordsAsync(Cpu, [a, b]);

        var (rowId, read) = await host.Plugin.ReadDatatypeItemsAsync(a.ItemId, Cpu, From, To).SingleAsync();
        Assert.Equal((RowId(host, a), a.ItemId, a.Timestamp, a.Timestamp.Offset), (rowId, read.ItemId, read.Timestamp, read.Timestamp.Offset));
        Assert.Equal(a.SerializedBlob, read.SerializedBlob);
        Assert.Equal((a.FromTime, a.ToTime, a.AnalysisType, a.AnalysisId), (read.FromTime, read.ToTime, read.AnalysisType, read.AnalysisId));
        Assert.Equal((a.AnalysisScore, a.InputQuality, a.PluginId, a.PluginVersion), (read.AnalysisScore, read.InputQuality, read.PluginId, read.PluginVersion));
        Assert.Equal(a.CollectionDetails, read.CollectionDetails);

        // ItemId.All returns both items, so the sole match on b's ItemId is b itself.
        var all = await host.Plugin.ReadDatatypeItemsAsync(ItemId.All, Cpu, From, To).Select(x => x.Item).ToListAsync();
        Assert.Equal(2, all.Count);
        var readB = Assert.Single(all, i => i.ItemId == b.ItemId);
        Assert.Equal((null, null, b.Timestamp, b.Timestamp.Offset), (readB.AnalysisScore, readB.SerializedBlob, readB.Timestamp, readB.Timestamp.Offset));
    }

    [Fact]
    public async Task Daily_analysis_data_is_read_item_by_item_by_the_guid_in_the_item_id()
    {
        await using var host = await PluginHost.StartAsync();
        var (a, b) = (Item(NewItemId(), Noon), Item(NewItemId(), Noon.AddHours(1)));
        var noGuid = Item(new ItemId("cpu?Name=total"), Noon);
        // noGuid's item id has no Guid parameter, and the copy of a lies a day later. The daily
        // read is expected to skip both.
        await host.Plugin.AddRecordsAsync(Cpu, [a, noGuid, b, Item(a.ItemId, Noon.AddDays(1))]);

        Assert.Equal(Ids(a, b), Ids(await host.Plugin.LoadDailyAnalysisDataAsync(Cpu, From, To, None).ToArrayAsync()));
    }

    [Fact]
    public async Task Analysis_data_for_a_client_needs_a_known_datatype_and_a_requested_item()
    {
        await using var host = await PluginHost.StartAsync();
        var a = Item(NewItemId(), Noon);
        await host.Plugin.AddRecordsAsync(Cpu, [a]);

        // Cpu is not yet registered, so a client read fails first on the datatype.
        await Assert.ThrowsAsync<DatatypeNotFoundException>(() => ForClient(host, Client1, a.ItemId));
        await host.Plugin.SaveIfNotFoundDatatypeStateAsync(Cpu, "Cpu", new Version(1, 0), DatatypeState.Enabled, None);
        // With Cpu registered, Client1, which is linked to nothing, fails with
        // ClientAppIdNotFoundException.
        await Assert.ThrowsAsync<ClientAppIdNotFoundException>(() => ForClient(host, Client1, a.ItemId));
    }

    [Fact]
    public async Task A_client_reads_the_analysis_data_it_requested_and_no_other()
    {
        await using var host = await PluginHost.StartAsync();
        await host.Plugin.SaveIfNotFoundDatatypeStateAsync(Cpu, "Cpu", new Version(1, 0), DatatypeState.Enabled, None);
        var (a, b) = (Item(NewItemId(), Noon), Item(NewItemId(), Noon));
        // Client1 requested only a, and Client2 requested both.
        await host.Plugin.SaveAnalysisDatatypeAsync(Cpu, [For(a, Client1, Client2), For(b, Client2)], None);

        Assert.Equal(Ids(a), Ids([.. await ForClient(host, Client1, a.ItemId)]));
        // Client1 is now linked to a, so asking for b returns an empty list instead of throwing.
        Assert.Empty(await ForClient(host, Client1, b.ItemId));
        // ItemId.All still yields only what Client1 requested.
        Assert.Equal(Ids(a), Ids(await host.Plugin.ReadAllLatestDatatypeItemsAsync(Client1, From, To, Cpu, ItemId.All).ToArrayAsync()));
        Assert.Equal(Ids(b), Ids(await host.Plugin.ReadAllLatestDatatypeItemsAsync(Client2, From, To, Cpu, b.ItemId).ToArrayAsync()));
    }

    [Fact]
    public async Task Row_ids_are_found_and_linked_to_clients_in_a_transaction_and_to_analyses()
    {
        await using var host = await PluginHost.StartAsync();
        var (a, b) = (Item(NewItemId(), Noon), Item(NewItemId(), Noon));
        await host.Plugin.AddRecordsAsync(Cpu, [a, b]);

        // The row ids come back in the order the items are passed.
        Assert.Equal(new[] { RowId(host, a), RowId(host, b) }, await host.Plugin.RetrieveAnalysisDataIdsAsync(Cpu, [a, b], None).ToListAsync());
        // The first item was never saved, so only b gets a link, and the call does not fail.
        await host.Plugin.UpdateAnalysisWithClientAppIdAsync([For(Item(NewItemId(), Noon), Client1), For(b, Client1)], None);
        Assert.Equal(new[] { RowId(host, b) }, Links(host, Client1));
        // b is already linked to Client1, so the repeated link fails the whole call, including a's
        // new link.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Plugin.UpdateAnalysisWithClientAppIdAsync([For(a, Client1), For(b, Client1)], None));
        Assert.Equal(new[] { RowId(host, b) }, Links(host, Client1)); // a's new link was rolled back
        // Links a's AnalysisId to instrumentation rows 7 and 8 and returns the number of links
        // added.
        Assert.Equal(2, await host.Plugin.AddCollectionAnalysisIdsAsync(a.AnalysisId, [7, 8], None));
        var references = host.Query("SELECT AnalysisId, InstrumentationResultsRowId FROM AnalysisIdsReference ORDER BY InstrumentationResultsRowId");
        Assert.Equal(new[] { $"{a.AnalysisId}:7", $"{a.AnalysisId}:8" }, references.Select(r => $"{r[0]}:{r[1]}"));
    }

    [Fact]
    public async Task Analysis_item_events_are_read_for_a_client_item_and_period()
    {
        await using var host = await PluginHost.StartAsync();
        var itemId = NewItemId();
        // Of six event rows, rows 1, 5 and 6 match Client1, the item and the period. Row 2 belongs
        // to another client, row 3 to another item, and row 4 is stamped an hour after To.
        InsertEvent(host, 1, Client1, itemId, Noon, "NULL");
        // The content is stored as JSON bytes, and the read is expected to return it as a JObject.
        InsertEvent(host, 6, Client1, itemId, Noon, "CAST('{\"load\":5}' AS BLOB)");
        InsertEvent(host, 2, Client2, itemId, Noon, "NULL");
        InsertEvent(host, 3, Client1, NewItemId(), Noon, "NULL");
        InsertEvent(host, 4, Client1, itemId, To.AddHours(1), "NULL");
        InsertEvent(host, 5, Client1, itemId, Noon, "NULL");

        var events = await host.Plugin.RetrieveAnalysisDatatypesAsync(Client1, Cpu, itemId, From, To).Cast<AnalysisDatatypeItem>().ToListAsync();

        Assert.Equal(new long[] { 1, 5, 6 }, events.Select(e => e.Id)); // a row with no content doesn't end the events
        Assert.Null(events[0].Content);
        Assert.Equal(5, ((JObject)events[2].Content!)["load"]!.Value<int>());
        // Each event's Item carries the row's item id and its timestamp.
        Assert.All(events, e => Assert.Equal((itemId, Noon), (e.Item!.ItemId, e.Item.Timestamp)));
    }

    /// <summary>
    /// A fresh Guid per call keeps items apart and gives the daily read a Guid to go by.
    /// </summary>
    private static ItemId NewItemId() => new($"cpu?Guid={Guid.NewGuid()}");

    /// <summary>
    /// FromTime is an hour before the timestamp and ToTime is the timestamp itself, so each item
    /// spans the hour up to its time.
    /// </summary>
    private static AnalysisDatatypeItem Item(ItemId itemId, DateTimeOffset timestamp) => new()
    {
        ItemId = itemId, Timestamp = timestamp, SerializedBlob = [1, 2, 3], FromTime = timestamp.AddHours(-1), ToTime = timestamp,
        AnalysisType = AnalysisType.Health, AnalysisId = new AnalysisId(Guid.NewGuid()), AnalysisScore = 0.75, InputQuality = 0.5,
        CollectionDetails = [(Cpu, new CollectionInfo(timestamp.AddHours(-1), timestamp))], PluginId = Guid.NewGuid(), PluginVersion = new(1, 2, 3, 4)
    };

    private static ItemAndAppIds<IAnalysisDatatypeItem> For(IAnalysisDatatypeItem item, params ClientAppId[] clientAppIds) =>
        new() { Item = item, ClientAppIds = clientAppIds };

    /// <summary>
    /// AsTask lets Assert.ThrowsAsync await the read.
    /// </summary>
    private static Task<List<IAnalysisDatatypeItem>> ForClient(PluginHost host, ClientAppId clientAppId, ItemId itemId) =>
        host.Plugin.RetrieveSavedAnalysisDataForClientAsync(clientAppId, Cpu, itemId, From, To, None).ToListAsync().AsTask();

    /// <summary>
    /// Uses AnalysisId's Guid, which is fresh for each item built by Item.
    /// </summary>
    private static IEnumerable<Guid> Ids(params IAnalysisDatatypeItem[] items) => items.Select(i => i.AnalysisId.Guid);

    /// <summary>
    /// Looks the row up by AnalysisId within Cpu. Single fails the test unless exactly one row
    /// matches.
    /// </summary>
    private static long RowId(PluginHost host, IAnalysisDatatypeItem item) =>
        (long)host.Query($"SELECT Id FROM AnalysisResults WHERE AnalysisId = '{item.AnalysisId}' AND DatatypeId = '{Cpu}'").Single()[0]!;

    /// <summary>
    /// ORDER BY 1 sorts by the selected column, so the ids come back ascending.
    /// </summary>
    private static List<long> Links(PluginHost host, ClientAppId clientAppId) =>
        host.Query($"SELECT AnalysisResultsRowId FROM AnalysisRequestingAppIds WHERE ClientAppId = '{clientAppId}' ORDER BY 1").Select(r => (long)r[0]!).ToList();

    // An event row, as its producers write it, for the hour up to the timestamp.
    private static void InsertEvent(PluginHost host, long id, ClientAppId clientAppId, ItemId itemId, DateTimeOffset timestamp, string content)
    {
        // Both times are written as UTC text by DataStore.FormatDate, with FromTime an hour before
        // the timestamp.
        var (from, to) = (DataStore.FormatDate(timestamp.AddHours(-1)), DataStore.FormatDate(timestamp));
        // content is spliced in unquoted, so callers pass NULL or a full SQL expression. The
        // offset uses the constant format, for example 02:00:00 for Noon.
        host.Query("INSERT INTO AnalysisItemsEvent (Id, ClientAppId, DatatypeId, Content, ItemId, Value, FromTime, ToTime, Timestamp, TimeZoneOffset, " +
            "AnalysisId, AnalysisType, AnalysisScore, InputQuality, CollectionDetails, PluginId, PluginVersion) " +
            $"VALUES ({id}, '{clientAppId}', '{Cpu}', {content}, '{itemId}', '', '{from}', '{to}', '{to}', '{timestamp.Offset:c}', " +
            $"'{Guid.NewGuid()}', 2, 0.5, 1.0, 'null', '{Guid.NewGuid()}', '1.0.0.0')");
    }
}
