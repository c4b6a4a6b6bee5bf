/*
 * Streams alert datatype items, each paired with the parameter string stored on its row, for one
 * client app and datatype within a timestamp range. The query waits for startup, filters with AND
 * on the time bounds and ids, and inner-joins two tables through the data store. Rows are turned
 * into items one at a time as the caller enumerates, and the linked cancellation source lives
 * until enumeration ends.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics.DataManager.Repository;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;
using Torritix.TechHub.DataManager.Interfaces.Exceptions;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Newtonsoft.Json;
using BaseDataManager = Torritix.TechHub.Sdk.Common.Utilities.BaseClasses.BaseDataManager;
using IDataManager = Torritix.TechHub.DataManager.Interfaces.IDataManager;

namespace Torritix.TechHub.Analytics.DataManager;

public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager,
    IRegistrationSupport, IStreamingSupport, IInitializationNotificationSupport, IDataManagement, IDatatypeStatePersistence, IConfigurationProfilePersistence
{
    /// <summary>
    /// Both time bounds are inclusive, so a row stamped exactly at fromTime or toTime is returned.
    /// </summary>
    private async IAsyncEnumerable<(IAlertDatatypeItem Datatype,string Parameters)> InternalGetAlertItemsAsync(
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Disposed in the finally block, which also runs when the consumer stops enumerating early
        // or cancels.
        var linked = LinkToken(cancellationToken);

        try
        {
            var token = linked.Token;

            // No query is issued before start is signalled; cancellation during this wait ends the
            // enumeration.
            await _notificationSupport.WaitForStartAsync(token);

            // These null-valued parameters only name the join columns.
            var idParam = await CreateParameterAsync("Id", null, DbType.AnsiString, token);
            var rowIdParam = await CreateParameterAsync("AlertResultsRowId", null, DbType.AnsiString, token);

            // Joins the first table's Id to the second table's AlertResultsRowId.
            var joinTables = new (IDbDataParameter tableIdParam, IDbDataParameter joinIdParam)[]
            {
                (idParam, rowIdParam),
            };

            // Setup parameters for matching
            List<(IDbDataParameter column, string comparisonOperator)> whereValues =
            [
                (await CreateParameterAsync("Timestamp", fromTime, token), ">="),
                (await CreateParameterAsync("Timestamp", toTime, token), "<="),
                (await CreateParameterAsync("ClientAppId", clientAppId, token), "="),
                (await CreateParameterAsync("DatatypeId", datatypeId, token), "="),
            ];

            // Only add if we're using a specific ItemId
            if (itemId.IsSpecific)
            {
                // Without a specific ItemId, alerts for every item of the datatype are returned.
                whereValues.Add((await CreateParameterAsync("ItemId", itemId, token), "="));
            }

            // Create the dataset
            using var resultsSet = await _dataStore.ReadRecordInnerJoinByReferenceAsync(AlertResults(), AlertRequestingAppIds(), 
                joinTables, whereValues, "AND", token);

            // A missing dataset or first table yields an empty sequence rather than an error.
            if (resultsSet == null || (resultsSet.Tables?.Count ?? 0) == 0 || resultsSet.Tables[0] == null)
            {
                yield break;
            }

            // Each row is awaited in turn, so items are built sequentially in row order.
            foreach (var row in resultsSet.Tables[0].AsEnumerable())
            {
                // Extract the parameter string used to select these results
                var parameters = (row.Field<string>("Parameters"));

                // Build the datatype item instance for this item
                yield return new (await GetDataTypeItemFromRowAsync(row, token),parameters);
            }
        }
        finally
        {
            linked.Dispose();
        }
    }
}
