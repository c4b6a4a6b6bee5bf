/*
 * Stores alert items as rows in a data store and maps stored rows back into alert items.
 * AddRecordsAsync turns each (item, parameters) pair into one list of named parameters and passes
 * it to _dataStore.CreateRecordByReferenceAsync with the AlertResults() target.
 * GetDataTypeItemFromRowAsync reverses that mapping for one DataRow. Both sides must agree on the
 * encodings: a Base64 text blob with an empty string for a missing blob, -1 for a missing
 * AlertScore, JSON for the detail collections, and a separately stored time zone offset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Configurations;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Client.Framework.Common.Logging;
using Torritix.Client.Framework.Interfaces;

using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Configurations;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

using Newtonsoft.Json;

using DbType = System.Data.DbType;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;

namespace Torritix.TechHub.Analytics.DataManager;

public sealed partial class AnalyticsDataManager : BaseDataManager
{
    /// <summary>
    /// Writes items one at a time in enumeration order and returns the sum of the counts reported
    /// by the store. If one item fails, earlier items have already been passed to the store and
    /// later ones are not attempted.
    /// </summary>
    public async Task<int> AddRecordsAsync(DatatypeId datatypeId, IEnumerable<(IAlertDatatypeItem item, IAlertParameters parameters)> items, CancellationToken ct = default)
    {
        int totalStored = 0;

        // Created once and reused in every row's parameter list, so all stored rows carry the same
        // datatype id.
        IDbDataParameter datatypeIdParameter = await CreateParameterAsync("DatatypeId", datatypeId, ct);
        foreach (var itemTuple in items)
        {
            // A null blob is written as an empty string. A null AlertScore is written as -1.
            // AlertType is widened to Int64, and the timestamp's offset is stored in its own
            // column so the read side can rebuild the DateTimeOffset.
            var (item, parameters) = itemTuple;
            // Each row is a list of IDbDataParameter
            List<IDbDataParameter> parameterRow =
                [
                    datatypeIdParameter,
                    await CreateParameterAsync("ItemId", item.ItemId, ct),
                    await CreateParameterAsync("Timestamp", item.Timestamp, ct),
                    await CreateParameterAsync("TimeZoneOffset", item.Timestamp.Offset, ct),
                    await CreateParameterAsync("Value", (item.SerializedBlob != null ? Convert.ToBase64String(item.SerializedBlob) : ""), ct),
                    await CreateParameterAsync("AlertId", item.AlertId, ct),
                    await CreateParameterAsync("AlertType", (long)item.AlertType, DbType.Int64, ct),
                    await CreateParameterAsync("Parameters", JsonConvert.SerializeObject(parameters), ct),
                    await CreateParameterAsync("FromTime", item.FromTime.Value, ct),
                    await CreateParameterAsync("ToTime", item.ToTime.Value, ct),
                    await CreateParameterAsync("AlertScore", item.AlertScore ?? -1d, DbType.Double, ct),
                    await CreateParameterAsync("InputQuality", item.InputQuality, DbType.Double, ct),
                    await CreateParameterAsync("CollectionDetails", JsonConvert.SerializeObject(item.CollectionDetails), ct),
                    await CreateParameterAsync("AnalysisDetails", JsonConvert.SerializeObject(item.AnalysisDetails), ct),
                    await CreateParameterAsync("PluginId", item.PluginId, ct),
                    await CreateParameterAsync("PluginVersion", item.PluginVersion, ct)
                ];

            try
            {
                // The return value of CreateRecordByReferenceAsync is added to the running total,
                // so the result reflects what the store reports rather than the number of items.
                totalStored += await _dataStore.CreateRecordByReferenceAsync(AlertResults(), parameterRow, ct);
            }
            catch (Exception ex)
            {
                // Any store exception is logged, with details at debug level, and rethrown wrapped
                // in a DtpException, which ends the loop.
                _log.Error($"Failed to create a record for datatypeId {datatypeId}").Debug(ex);
                throw new DtpException(ex);
            }
        }

        return totalStored;
    }

    #region Stream Items
    /// <summary>
    /// Rebuilds an AlertDatatypeItem from a row using the encodings AddRecordsAsync writes.
    /// Malformed column values surface as exceptions rather than defaults.
    /// </summary>
    private async Task<AlertDatatypeItem> GetDataTypeItemFromRowAsync(DataRow row, CancellationToken ct)
    {
        AlertDatatypeItem item = new AlertDatatypeItem();
        item.ItemId = new ItemId(row.Field<string>("ItemId"));
        item.Timestamp = await GetTimestampWithOffsetAsync(row, ct);
        // A null, empty or whitespace Value becomes a null blob, so the empty string written for a
        // missing blob reads back as null.
        item.SerializedBlob = ((row.Field<string>("Value") is not { } valueString) || (string.IsNullOrWhiteSpace(valueString))) ? null : ParseByteArrayValue(valueString);
        item.FromTime = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("FromTime"), ct);
        item.ToTime = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("ToTime"), ct);
        item.AlertType = (AlertType) row.GetIntegerField("AlertType");
        item.AlertId = new AlertId(row.Field<string>("AlertId"));
        // -1 is the sentinel for no score. A stored -1 reads back as null and a stored 0.75 stays
        // 0.75, so a real score of -1 cannot be round-tripped.
        item.AlertScore = row.Field<double>("AlertScore") == -1 ? null : row.Field<double>("AlertScore");
        item.InputQuality = row.Field<double>("InputQuality");
        // Both detail columns are JSON produced by JsonConvert on write and are deserialized into
        // sequences of (DatatypeId, info) tuples.
        item.CollectionDetails = JsonConvert.DeserializeObject<IEnumerable<(DatatypeId datatypeId, CollectionInfo collectionInfo)>>(row.Field<string>("CollectionDetails"));
        item.AnalysisDetails = JsonConvert.DeserializeObject<IEnumerable<(DatatypeId datatypeId, AnalysisInfo analysisInfo)>>(row.Field<string>("AnalysisDetails"));
        // A PluginId that is not a valid Guid fails the whole row with a DataStoreException.
        if (!Guid.TryParse(row.Field<string>("PluginId"), out Guid pluginId))
        {
            throw new DataStoreException("Failed to parse plugin id field");
        }

        item.PluginId = pluginId;
        item.PluginVersion = new Version(row.Field<string>("PluginVersion"));
        // Id is not among the columns AddRecordsAsync supplies. It is read back as the item's
        // PersistedId.
        item.PersistedId = row.GetIntegerField("Id");

        return item;
    }

    #endregion

}
