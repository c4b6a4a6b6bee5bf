/*
 * Reads stored analytics records back out as asynchronous streams. Each public method first links
 * the caller's cancellation token and waits for the start notification. It then builds a set of
 * database parameters, each paired with a comparison, queries the data store, and yields one
 * result per table row, building each result through row helper methods. Alert retrieval filters
 * by datatype, an optional item id and an inclusive time window. Analysis retrieval filters by
 * client app, datatype, item id and a window that includes its start but not its end. A fixed list
 * of criteria names, each with a string type, is also kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Analytics.DataManager.Model;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Analytics.DataManager;
using Torritix.TechHub.Sdk.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using static Torritix.TechHub.Analytics.DataManager.Datastore.Models.ReadModels;
using Torritix.TechHub.DataManager.Interfaces;

namespace Torritix.TechHub.Analytics.DataManager
{
    [DtpPluginAttribute("{7655467a-8988-4e0b-879a-db79ca2d6c4a}", "Analytics Data Manager Plugin", "Provides access to analytics data and entity methods")]
    [DtpPublisherAttribute]
    [Client.Framework.Common.Annotations.PublishedInterface(typeof(IDataManager))]
    [PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
    public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager, IRegistrationSupport, IStreamingSupport, IInitializationNotificationSupport, IDataManagement, IDatatypeStatePersistence, IConfigurationProfilePersistence
    {
        #region Retrieving data
        #region asynchronous events
        #region AlertDatatypeItem
        /// <inheritdoc />
        public async IAsyncEnumerable<(long Id, IAlertDatatypeItem Datatype, string Parameters)> RetrieveSavedAlertDataWithIdsAsync(DatatypeId datatypeId, ItemId itemId, DateTimeOffset from, DateTimeOffset to,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The linked source lives until the enumeration ends or is abandoned, and its token
            // replaces the caller's so every later await observes it.
            using var linkedCts = LinkToken(cancellationToken);
            cancellationToken = linkedCts.Token;
            // No query is issued until this wait completes.
            await _notificationSupport.WaitForStartAsync(cancellationToken);
            #region debug
            // This text feeds only the trace message below.
            var itemIdText = itemId.IsAll ? 
                "all item id" :
                $"item id {itemId}";
            _log.Trace($"Retrieving collection by {datatypeId} with {itemIdText} from {from} to {to}.");
            #endregion
            // When itemId.IsAll, the item entry becomes (null, null) and the Where drops it, so
            // rows for every item match. In that case three criteria remain: DatatypeId =,
            // Timestamp >= from and Timestamp <= to, so both bounds are inclusive.
            var criteria = new[]
                {
                    (await CreateParameterAsync("DatatypeId", datatypeId, cancellationToken), "="),
                    itemId.IsAll ? 
                        (null, null) :
                        (await CreateParameterAsync("ItemId", itemId, cancellationToken), "="),
                    (await CreateParameterAsync("Timestamp", from, cancellationToken), ">="),
                    (await CreateParameterAsync("Timestamp", to, cancellationToken), "<=")
                }
                .Where(p => p.Item1 != null || p.Item2 != null);

            // "AND" requires every remaining criterion to hold, and the dataset is disposed when
            // the stream finishes.
            using var ds = await _dataStore.ReadRecordByReferenceAsync(AlertResults(), criteria, "AND", cancellationToken);
            var dt = ds.Tables[0];
            // An empty or missing table ends the stream without yielding anything.
            if ((dt?.Rows?.Count ?? 0) == 0 || dt.Rows[0] == null)
            {
                yield break;
            }
            foreach (var row in dt.AsEnumerable())
            {
                // Each row yields its database id, the item rebuilt from the row, and the raw
                // Parameters text, which is null when the column holds DBNull.
                var id = row.GetIntegerField("Id");
                var item = await GetDataTypeItemFromRowAsync(row, cancellationToken);
                var parameters = row.Field<string>("Parameters");
                yield return (
                             id,
                             item,
                             parameters
                             );
            }
        }
        #endregion

        #region AnalysisDatatypeItem
        /// <inheritdoc />
        public async IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveAnalysisDatatypesAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var linkedCts = LinkToken(cancellationToken);
            cancellationToken = linkedCts.Token;
            await _notificationSupport.WaitForStartAsync(cancellationToken);
            // Parameter names come from the argument names via nameof. The end bound is exclusive,
            // so with fromTime 10:00 and toTime 11:00, a row at 10:00 is returned but one at 11:00
            // is not.
            var criteria = new (IDbDataParameter Parameter, ReadOperations Operation)[]
                    {
                        (await CreateParameterAsync(nameof(clientAppId), clientAppId, cancellationToken), ReadOperations.Equals),
                        (await CreateParameterAsync(nameof(datatypeId), datatypeId, cancellationToken), ReadOperations.Equals),
                        (await CreateParameterAsync(nameof(itemId), itemId, cancellationToken), ReadOperations.Equals),
                        (await CreateParameterAsync(nameof(fromTime),fromTime, cancellationToken), ReadOperations.GreaterThanOrEqual),
                        (await CreateParameterAsync(nameof(toTime), toTime, cancellationToken), ReadOperations.LessThan),
                    };
            var ds = await _dataStore.ReadRecordListAsync(AnalysisItemsEvent(), criteria, cancellationToken);

            // A null dataset is tolerated here and leads to the early exit below.
            var dt = ds?.Tables[0];

            if (dt == null || dt.Rows.Count == 0 || dt.Rows[0] == null)
            {
                yield break;
            }
            foreach (DataRow row in dt.Rows)
            {
                var id = row.GetIntegerField("Id");
                // Rows whose Id is zero or negative are skipped and produce no result.
                if (id > 0)
                {
                    var analysisNotificationItem = await CreateAnalysisDatatypeItemAsync(row, cancellationToken);
                    var bytes = row.Field<byte[]>("Content");
                    // A row without Content still yields an entry, with Result set to null and no
                    // Content assigned.
                    if (bytes == null)
                    {
                        yield return new AnalysisDatatypeItem {Item = analysisNotificationItem, Result = null, Id = id};
                        continue;
                    }

                    // The stored bytes are turned into a typed value based on the datatype's
                    // Content.
                    var content = TypeSafeDispatcher.GetTyped(analysisNotificationItem.Datatype.Content, bytes);
                    yield return new AnalysisDatatypeItem { Item = analysisNotificationItem, Content = content, Id = id };
                }
            }
        }
        #endregion
        #endregion
        #endregion

        #region Sending data
        #region Asynchronous events
        #region AnalysisDatatypeItem 

        /// <summary>
        /// The four criteria names are each declared with the string type.
        /// </summary>
        private readonly (string Name, Type Type)[] _criteria = new (string Name, Type Type)[]
        {
            (AppIdParameter, typeof (string)),
            (DatatypeParameter, typeof (string)),
            (TypeDetailsParameter, typeof (string)),
            (ItemIdParameter, typeof (string)),
        };
        #endregion
        #endregion

        #endregion
    }
}
