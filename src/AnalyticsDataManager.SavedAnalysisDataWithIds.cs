using System.Data;
using System.Runtime.CompilerServices;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.DataManager.Interfaces;

namespace Torritix.TechHub.Analytics.DataManager;

/// <summary>
///     This is the plugin class that performs the analytics data manager plug-in tasks.
/// </summary>
#pragma warning disable S1448 // Classes should not have too many methods - we need them all
public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
#pragma warning restore S1448 // Classes should not have too many methods
{
    /// <summary>Retrieve saved analysis data of a datatype, for one item or all items, within a time range</summary>
    /// <param name="datatypeId">The datatype of the analysis results to be returned.</param>
    /// <param name="itemId">The item of the analysis results to be returned, or all items.</param>
    /// <param name="from">Only get results with a timestamp that falls on or after the date</param>
    /// <param name="to">Only get results with a timestamp that falls on or before the date</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken" /> to operate with.</param>
    /// <returns>The row ids and analysis data from the data store</returns>
    async IAsyncEnumerable<(long Id, IAnalysisDatatypeItem Item)> IDataManager.RetrieveSavedAnalysisDataWithIdsAsync(DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset from, DateTimeOffset to,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using CancellationTokenSource? cts = LinkToken(cancellationToken);
        CancellationToken token = cts.Token;
        await _notificationSupport.WaitForStartAsync(token);
        // Only used in the trace message; the query filter below is what separates one item from
        // all items.
        var idsText = itemId.IsAll ? "all item id" : $"item id {itemId}";
        _log.Trace($"Retrieving collection by {datatypeId} with {idsText} from {from} to {to}.");

        // DatatypeId is always a criterion. The ItemId criterion is added only for a specific
        // item, so ItemId.All reads every item of the datatype.
        var parameters = new List<(IDbDataParameter Parameter, string Operator)>
        {(await CreateParameterAsync("DatatypeId", datatypeId, token), "=")};
        if (!itemId.IsAll) parameters.Add((await CreateParameterAsync("ItemId", itemId, token), "="));

        // Both bounds bind to the same Timestamp column with inclusive operators, so results
        // stamped exactly at from or to are returned.
        parameters.Add((await CreateParameterAsync("Timestamp", from, token), ">="));
        parameters.Add((await CreateParameterAsync("Timestamp", to, token), "<="));

        var criteria = parameters.Where(p => p.Parameter is not null || p.Operator is not null);

        using DataSet? resultSet = await _dataStore.ReadRecordByReferenceAsync(AnalysisResults(), criteria, "AND", token);
        // An empty table or a null first row ends the stream without yielding anything.
        DataTable? table = resultSet.Tables[0];
        if (table?.Rows.Count is null or 0 || table.Rows[0] is null)
            yield break;

        foreach (var row in table.AsEnumerable())
        {
            var rowId = row.GetIntegerField("Id");
            var item = await CreateAnalysisDatatypeItemAsync(row, token);
            // Each item comes with its AnalysisResults primary key.
            yield return (rowId, item!);
        }
    }
}
