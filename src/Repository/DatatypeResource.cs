using System.Data;
using System.Runtime.CompilerServices;
using Torritix.TechHub.Analytics.DataManager.Entity;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Constants;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Data.Analytics.DataManager.Analytics;

namespace Torritix.TechHub.Analytics.DataManager.Repository;

/// <summary>
/// Selects items by timestamp ("fromTime" and "toTime" parameters) and by item ("ItemId" parameter), and reads each row into an item.
/// </summary>
/// <param name="Parameters">The parameters</param>
/// <param name="ReadItemAsync">Reads a row into an item</param>
public sealed record ItemTimestampParameters(IReadOnlyList<IDbDataParameter> Parameters, Func<DataRow, CancellationToken, Task<ITimestampItem>> ReadItemAsync);

/// <summary>
/// Reads a datatype's rows from a results table.
/// </summary>
/// <param name="dataStore">The data store</param>
/// <param name="table">The results table</param>
/// <param name="datatypeId">The datatype</param>
public sealed class DatatypeResource(DataStore dataStore, RegisteredObject table, DatatypeId datatypeId)
{
    /// <summary>
    /// The datatype's items that the parameters select, with their row ids, oldest first.
    /// </summary>
    /// <param name="selection">What to select and how to read it</param>
    /// <param name="cancellationToken">Cancels the operation</param>
    /// <typeparam name="T">The type of the items</typeparam>
    /// <returns>The row ids and items</returns>
    public async IAsyncEnumerable<(long RowId, T Item)> SelectAsync<T>(ItemTimestampParameters selection,
        [EnumeratorCancellation] CancellationToken cancellationToken)
        where T : ITimestampItem
    {
        // ReadAsync loads and sorts every row before the first item is yielded, so items come
        // oldest first.
        foreach (var row in await ReadAsync(selection.Parameters, cancellationToken))
        {
            // The cast throws if ReadItemAsync returns an item that is not a T.
            yield return (row.GetIntegerField(AnalyticsDataFields.Id), (T)await selection.ReadItemAsync(row, cancellationToken));
        }
    }

    /// <summary>
    /// The items that have data in the period the parameters select, each once, with its first timestamp.
    /// </summary>
    /// <param name="parameters">The "fromTime" and "toTime" parameters</param>
    /// <param name="cancellationToken">Cancels the operation</param>
    /// <returns>The item ids and their first timestamps</returns>
    public async IAsyncEnumerable<(string ItemId, DateTimeOffset Timestamp)> SelectDistinctByTimestampItemAsync(IEnumerable<IDbDataParameter> parameters,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var rows = await ReadAsync(parameters, cancellationToken);
        // DistinctBy keeps the first row of each item. The rows are sorted by timestamp, so that
        // row holds the item's earliest timestamp in the period.
        foreach (var row in rows.DistinctBy(r => r.Field<string>(AnalyticsDataFields.ItemId)))
        {
            yield return (row.Field<string>(AnalyticsDataFields.ItemId)!,
                await dataStore.ParseDateTimeDbFormatAsync(row.Field<string>(AnalyticsDataFields.Timestamp), cancellationToken));
        }
    }

    // An item is selected by its id, or by the Guid in its id's query string.
    private async Task<List<DataRow>> ReadAsync(IEnumerable<IDbDataParameter> parameters, CancellationToken cancellationToken)
    {
        // The datatype condition is always added, so even with no parameters only this datatype's
        // rows are read.
        var where = new List<(IDbDataParameter, string)> { (DataStore.CreateParameter(AnalyticsDataFields.DatatypeId, datatypeId), "=") };
        // Null means no item filter.
        string? itemId = null;
        foreach (var parameter in parameters)
        {
            switch (parameter.ParameterName)
            {
                // Both bounds are inclusive.
                case "fromTime":
                    where.Add((DataStore.CreateParameter(AnalyticsDataFields.Timestamp, parameter.Value), ">="));
                    break;
                case "toTime":
                    where.Add((DataStore.CreateParameter(AnalyticsDataFields.Timestamp, parameter.Value), "<="));
                    break;
                // Any other name is taken as the item id, and the last such parameter wins. A
                // value that is not a string gives null, which turns the item filter off.
                default:
                    itemId = parameter.Value as string;
                    break;
            }
        }

        // All conditions are joined with AND, so fromTime and toTime together select a closed
        // range.
        using var set = await dataStore.ReadRecordByReferenceAsync(table, where, "AND", cancellationToken);
        // The item filter runs in memory, after the read. Timestamps are sorted as ordinal
        // strings, which gives the oldest-first order the callers rely on.
        return set.Tables[0].AsEnumerable()
            .Where(r => itemId is null || r.Field<string>(AnalyticsDataFields.ItemId) is { } id && (id == itemId || QueryString.Parse(id)[QueryStringParameterNames.Guid] == itemId))
            .OrderBy(r => r.Field<string>(AnalyticsDataFields.Timestamp), StringComparer.Ordinal)
            .ToList();
    }
}
