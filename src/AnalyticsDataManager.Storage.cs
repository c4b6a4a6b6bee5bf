/*
 * Reads and writes the analytics tables through _dataStore for the data manager. Most reads first
 * await WaitToReadAsync, build parameters with CreateParameterAsync, and pass (parameter,
 * operator) pairs to the data store's read, inner-join or create calls, combined with "AND".
 * Results come back as row ids, requesting-app entries or comma-joined app ids. The stream-alert
 * and analysis-event objects must be assigned before their accessors run. Alert reports are built
 * as plain text.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Torritix.TechHub.Analytics.DataManager.Entity;
using Torritix.TechHub.Analytics.DataManager.Model;
using Torritix.TechHub.Analytics.DataManager.Repository;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

namespace Torritix.TechHub.Analytics.DataManager;

/// <summary>
///     The analytics data manager's reads and writes of the requesting client applications, alert reports and event tables.
/// </summary>
public sealed partial class AnalyticsDataManager
{
    /// <summary>
    /// Comparison operators paired with each parameter in a where list.
    /// </summary>
    private const string Equal = "=";
    private const string GreaterThanOrEqual = ">=";
    private const string LessThanOrEqual = "<=";

    /// <summary>
    /// Stay null until assigned; the accessors below throw NullReferenceException naming the field
    /// if read before that.
    /// </summary>
    private RegisteredObject? _streamAlerts;
    private RegisteredObject? _analysisItemsEvent;

    private RegisteredObject StreamAlerts()
    {
        return _streamAlerts ?? throw new NullReferenceException(nameof(_streamAlerts));
    }

    private RegisteredObject AnalysisItemsEvent()
    {
        return _analysisItemsEvent ?? throw new NullReferenceException(nameof(_analysisItemsEvent));
    }

    /// <summary>
    /// Holds a read until _notificationSupport's WaitForStartAsync completes; the token cancels the
    /// wait.
    /// </summary>
    private Task WaitToReadAsync(CancellationToken ct) => _notificationSupport.WaitForStartAsync(ct);

    /// <summary>
    /// Parses the stored Timestamp with the data store's own format, then moves it to the row's
    /// TimeZoneOffset, parsed with the invariant culture ("02:00" gives +02:00). ToOffset keeps the
    /// instant and changes only the offset shown. A null offset column makes TimeSpan.Parse throw.
    /// </summary>
    private async Task<DateTimeOffset> GetTimestampWithOffsetAsync(DataRow row, CancellationToken ct)
    {
        var timestamp = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>(AnalyticsDataFields.Timestamp), ct);
        return timestamp.ToOffset(TimeSpan.Parse(row.Field<string>(AnalyticsDataFields.TimeZoneOffset)!, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Always sends fromTime and toTime. It adds ItemId only for a specific item, so ItemId.All
    /// selects every item. DatatypeResource.ReadAsync turns fromTime into Timestamp &gt;= and
    /// toTime into Timestamp &lt;=, and treats any other parameter as the item filter. Each row is
    /// read back through CreateAnalysisDatatypeItemAsync.
    /// </summary>
    private async Task<ItemTimestampParameters> GetItemTimestampParametersAsync(ItemId itemId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        var parameters = new List<IDbDataParameter>
        {
            await CreateParameterAsync("fromTime", from, ct),
            await CreateParameterAsync("toTime", to, ct)
        };
        if (itemId.IsSpecific)
        {
            parameters.Add(await CreateParameterAsync(AnalyticsDataFields.ItemId, itemId, ct));
        }

        return new ItemTimestampParameters(parameters, async (row, token) => await CreateAnalysisDatatypeItemAsync(row, token));
    }

    /// <summary>
    /// True when the Datatypes table has at least one row with this DatatypeId.
    /// </summary>
    private async Task<bool> DatatypeExistsAsync(DatatypeId datatypeId, CancellationToken ct)
    {
        await WaitToReadAsync(ct);

        var datatypeSelect = await CreateParameterAsync(AnalyticsDataFields.DatatypeId, datatypeId, ct);
        using var ds = await _dataStore.ReadRecordByReferenceAsync(Datatypes(), [(datatypeSelect, Equal)], cancellationToken: ct);
        return ds.Tables[0].Rows.Count > 0;
    }

    /// <summary>
    /// Joins AnalysisResults to AnalysisRequestingAppIds on Id = AnalysisResultsRowId; the two
    /// null-valued parameters carry only column names. The join is filtered by datatype, and by
    /// item when the item is specific. A results row asked for by two apps gives two tuples with
    /// the same row id.
    /// </summary>
    private async Task<List<(long recordId, AnalysisRequestingAppEntry? appItemInfo)>> GetRequestingAnalysisAppIdsAsync(DatatypeId datatypeId, ItemId itemId,
        CancellationToken ct)
    {
        await WaitToReadAsync(ct);

        var joinOn = new[]
        {
            (await CreateParameterAsync(AnalyticsDataFields.Id, null, DbType.AnsiString, ct),
                await CreateParameterAsync(AnalyticsDataFields.AnalysisResultsRowId, null, DbType.AnsiString, ct))
        };
        var where = new List<(IDbDataParameter, string)> { (await CreateParameterAsync(AnalyticsDataFields.DatatypeId, datatypeId, ct), Equal) };
        if (itemId.IsSpecific)
        {
            where.Add((await CreateParameterAsync(AnalyticsDataFields.ItemId, itemId, ct), Equal));
        }

        using var ds = await _dataStore.ReadRecordInnerJoinByReferenceAsync(AnalysisResults(), AnalysisRequestingAppIds(), joinOn, where, "AND", ct);
        return ds.Tables[0].AsEnumerable()
            .Select(row => (row.GetIntegerField(AnalyticsDataFields.AnalysisResultsRowId), (AnalysisRequestingAppEntry?)new AnalysisRequestingAppEntry(
                new ClientAppId(row.Field<string>(AnalyticsDataFields.ClientAppId)!),
                new DatatypeId(row.Field<string>(AnalyticsDataFields.DatatypeId)!),
                ItemIdFromString(row.Field<string>(AnalyticsDataFields.ItemId)!))))
            .ToList();
    }

    /// <summary>
    /// Yields the Id of each AnalysisResults row equal to the item on datatype, item, analysis id
    /// and timestamp. The whole set is read before the first yield.
    /// </summary>
    private async IAsyncEnumerable<long> RetrieveRowIdsOfItemAsync(DatatypeId datatypeId, IAnalysisDatatypeItem item, [EnumeratorCancellation] CancellationToken ct)
    {
        await WaitToReadAsync(ct);

        var where = new List<(IDbDataParameter, string)>
        {
            (await CreateParameterAsync(AnalyticsDataFields.DatatypeId, datatypeId, ct), Equal),
            (await CreateParameterAsync(AnalyticsDataFields.ItemId, item.ItemId, ct), Equal),
            (await CreateParameterAsync(AnalyticsDataFields.AnalysisId, item.AnalysisId, ct), Equal),
            (await CreateParameterAsync(AnalyticsDataFields.Timestamp, item.Timestamp, ct), Equal)
        };

        using var ds = await _dataStore.ReadRecordByReferenceAsync(AnalysisResults(), where, "AND", ct);
        foreach (var row in ds.Tables[0].AsEnumerable())
        {
            yield return row.GetIntegerField(AnalyticsDataFields.Id);
        }
    }

    /// <summary>
    /// For each app, looks for a link row with the same ClientAppId and AlertResultsRowId and
    /// creates one only when none is found. Repeated calls, or an app listed twice, leave one row
    /// per pair.
    /// </summary>
    private async Task AddAlertRequestingAppIdAsync(long alertResultsRowId, IEnumerable<ClientAppId> clientAppIds, CancellationToken ct)
    {
        await WaitToReadAsync(ct);

        foreach (var clientAppId in clientAppIds)
        {
            IDbDataParameter[] parameters =
            [
                await CreateParameterAsync(AnalyticsDataFields.ClientAppId, clientAppId, ct),
                await CreateParameterAsync(AnalyticsDataFields.AlertResultsRowId, alertResultsRowId, DbType.Int64, ct)
            ];

            using var existing = await _dataStore.ReadRecordByReferenceAsync(AlertRequestingAppIds(), parameters.Select(p => (p, Equal)), "AND", ct);
            if (existing.Tables[0].Rows.Count == 0)
            {
                await _dataStore.CreateRecordByReferenceAsync(AlertRequestingAppIds(), parameters, ct);
            }
        }
    }

    /// <summary>
    /// Joins the ClientAppId of every link row for the alert row with commas, for example
    /// "appA,appB". It gives an empty string when there are none. Unlike the other reads, it does
    /// not wait for start.
    /// </summary>
    private async Task<string> LoadAlertRequestingAppIdsAsync(long alertResultsRowId, CancellationToken ct)
    {
        var rowIdSelect = await CreateParameterAsync(AnalyticsDataFields.AlertResultsRowId, alertResultsRowId, DbType.Int64, ct);
        using var ds = await _dataStore.ReadRecordByReferenceAsync(AlertRequestingAppIds(), [(rowIdSelect, Equal)], cancellationToken: ct);
        return string.Join(",", ds.Tables[0].AsEnumerable().Select(row => row.Field<string>(AnalyticsDataFields.ClientAppId)));
    }

    /// <summary>
    /// Writes one line per field, with the source and received times in round-trip "O" format. The
    /// failure and usefulness lines appear only when those values are set. For example,
    /// FailureProbability 40 with description "wear" gives "Failure probability: 40% wear".
    /// </summary>
    private static string GenerateAlertReport(AlertDatatypeItem item)
    {
        var report = new StringBuilder()
            .AppendLine($"Alert: {item.LogSearchAlertId}")
            .AppendLine($"Client: {item.ClientAppId}")
            .AppendLine($"Datatype: {item.DatatypeId}")
            .AppendLine($"Item: {item.ItemId}")
            .AppendLine($"Event: {item.EventName}")
            .AppendLine($"Source: {item.Source} reported {item.SourceReported:O}, received {item.Timestamp:O}")
            .AppendLine($"Source results: {item.SourceResults}")
            .AppendLine($"Parameters: {item.Parameters}")
            .AppendLine($"Details: {item.Details}");
        if (item.FailureProbability is { } failureProbability)
        {
            report.AppendLine($"Failure probability: {failureProbability}% {item.FailureDescription}");
        }

        if (item.RemainingUsefulness is { } remainingUsefulness)
        {
            report.AppendLine($"Remaining usefulness: {remainingUsefulness}% {item.RemainingUsefulnessDescription}");
        }

        return report.ToString();
    }
}
