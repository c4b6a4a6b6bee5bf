/*
 * Inserts a batch of analysis results for one datatype, one record per item. The datatype
 * parameter is built once, then each item gets its own parameter list starting with it. Item
 * fields are converted to storable forms before the list is handed to the data store, and the
 * counts it returns are summed. A failure on any item is logged and rethrown as DtpException,
 * which ends the loop; this method does nothing to undo records already created for earlier items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.TechHub.Analytics.Database.Catalog;
using Torritix.TechHub.Analytics.Database.Telemetry;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;
using Torritix.TechHub.DataManager.Interfaces.Models;
#nullable enable
namespace Torritix.TechHub.Analytics.DataManager
{
 /// <summary>
 /// Innovation Plugin: Analytics.DataManager
 /// </summary>
 [PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456", AllowDynamicResolving = true)]
 [DtpPlugin("{7655467a-8988-4e0b-879a-db79ca2d6c4a}", "Analytics Data Manager Plugin", "Provides access to analytics data and entity methods")]
 [DtpPublisher]
 [PublishedInterface(typeof(IDataManager))]
 public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
    {
        /// <summary>
        /// Adds multiple analysis results
        /// </summary>
        /// <param name="datatypeId">The datatypeId for these analysis results</param>
        /// <param name="items">Items to be inserted</param>
        /// <param name="ct">Cancellation Token</param>
        /// <returns>Number of rows added</returns>
        /// <exception cref="DtpException">Thrown if there is an issue creating the results</exception>
        public async Task<int> AddRecordsAsync(DatatypeId datatypeId, IEnumerable<IAnalysisDatatypeItem> items, CancellationToken ct = default)
        {
            int numAdded = 0;
            // Built once outside the loop and reused for every item, because all items share the
            // same datatype. An empty items sequence still creates this parameter but returns 0
            // without touching the store.
            IDbDataParameter param = await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.DatatypeId), datatypeId, ct);
            foreach (IAnalysisDatatypeItem item in items)
            {
                try
                {
                    // A fresh list per item keeps one insert's parameters out of the next.
                    List<IDbDataParameter> parameterList = new List<IDbDataParameter> { param };
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.ItemId), item.ItemId, ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.Timestamp), item.Timestamp, ct));
                    // The offset is passed as its own value next to the timestamp.
                    parameterList.Add(await CreateParameterAsync("TimeZoneOffset", item.Timestamp.Offset, ct));
                    // A null blob is stored as an empty string rather than null; bytes {1, 2, 3}
                    // would become "AQID".
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.Value), item.SerializedBlob != null ? Convert.ToBase64String(item.SerializedBlob) : "", ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.FromTime), item.FromTime, ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.ToTime), item.ToTime, ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.AnalysisId), item.AnalysisId, ct));
                    // The enum is cast to long so it is stored as an Int64 number rather than by
                    // name.
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.AnalysisType), (long)item.AnalysisType, DbType.Int64, ct));
                    // A missing score is stored as -1, so readers must treat -1 as "no score".
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.AnalysisScore), item.AnalysisScore ?? -1d, DbType.Double, ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.InputQuality), item.InputQuality, DbType.Double, ct));
                    // A null CollectionDetails serializes to the text "null", not to an empty
                    // value.
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.CollectionDetails), JsonConvert.SerializeObject(item.CollectionDetails), ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.PluginId), item.PluginId, ct));
                    parameterList.Add(await CreateParameterAsync(nameof(Database.Telemetry.AnalysisResults.PluginVersion), item.PluginVersion, ct));

                    // Each call's returned count is added; for example, three items each reporting
                    // 1 give 3.
                    numAdded += await _dataStore.CreateRecordByReferenceAsync(AnalysisResults(), parameterList, ct);
                }
                catch (Exception ex)
                {
                    // Cancellation through ct also lands here, so callers see it wrapped in
                    // DtpException.
                    _log.Error($"Failed to create a record for datatypeId {datatypeId}").Debug(ex);
                    throw new DtpException(ex);
                }
            }
            return numAdded;
        }
    }
}
#nullable restore
