using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Newtonsoft.Json;
using Torritix.TechHub.Common.PluginInterfaces.Analytics.Datatypes;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Exceptions;

namespace Torritix.TechHub.Analytics.DataManager;

public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
{
    /// <summary>
    /// Asynchronously load custom alert requests previously saved using the SaveCustomAlertRequests method.
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancels if requested.
    /// </param>
    /// <returns>
    /// A list of the restored custom alert requests
    /// </returns>
    public async Task<IEnumerable<CustomAlertRequestData>> LoadCustomAlertRequestsAsync(CancellationToken cancellationToken)
    {
        using var cts = LinkToken(cancellationToken);
        var token = cts.Token;

        await _notificationSupport.WaitForStartAsync(token);

        _log.Trace("LoadCustomAlertRequestsAsync: Restoring custom alert requests...");

        // Only requests whose Expires is later than the current UTC time are restored; expired
        // ones are left out.
        var expires = await CreateParameterAsync("Expires", DateTimeOffset.UtcNow, token);
        var criteria = new[]
        {
            (expires, ">")
        };

        using var requestSet = await _dataStore.ReadRecordByReferenceAsync(CustomAlerts(), criteria, null, token);
        // A missing dataset or table yields an empty list.
        var requests = requestSet?.Tables?[0]?.AsEnumerable();

        if (requests == null)
        {
            return Enumerable.Empty<CustomAlertRequestData>();
        }

        var list = new List<CustomAlertRequestData>();

        foreach (var row in requests)
        {
            // A row that fails to parse is logged and skipped, so one bad record does not stop the
            // others from loading.
            try
            {
                var clientAppId = new ClientAppId(row.Field<string>("ClientAppId")!);
                var datatypeId = new DatatypeId(row.Field<string>("DatatypeId")!);
                var itemId = ItemIdFromString(row.Field<string>("ItemId")!);
                var parameters = row.Field<string>("Parameters");
                var requestId = new CustomAlertRequestId(row.Field<string>("RequestId")!);
                var received = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("Received")!, token);

                // Duration is stored as text and must parse as a TimeSpan; an unparsable value
                // drops only this row.
                if (!TimeSpan.TryParse(row.Field<string>("Duration"), out var duration))
                {
                    throw new ArgumentException("Failed to parse column \"Duration\" while loading a custom alert request");
                }

                var alertRequest = CustomAlertRequestData.Create(clientAppId, datatypeId, itemId, parameters!, requestId, received, duration);

                _log.Trace($"Reconstructed request details: {JsonConvert.SerializeObject(alertRequest, Formatting.Indented)}");

                list.Add(alertRequest);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to reconstruct a CustomAlertRequestData instance");
            }
        }

        return list;
    }

    #region Private helpers
    /// <summary>
    /// Creates an AnalysisDatatypeItem instance from a record read from the database.
    /// </summary>
    /// <param name="row">
    /// The row containing the results.
    /// </param>
    /// <param name="ct">
    /// Cancels the operation.
    /// </param>
    /// <returns>
    /// The analysis item.
    /// </returns>
    private async Task<AnalysisDatatypeItem> CreateAnalysisDatatypeItemAsync(DataRow row, CancellationToken ct)
    {
        var blob = row.Field<string>("Value");

        // Same rules as the alert reader. An empty or whitespace Value gives no blob, and an
        // AnalysisScore of -1 becomes null. CollectionDetails is read as value tuples, whose JSON
        // uses Item1/Item2.
        var analysisDatatypeItem = new AnalysisDatatypeItem
        {
            ItemId = new ItemId(row.Field<string>("ItemId")!),
            Timestamp = await GetTimestampWithOffsetAsync(row, ct),
            SerializedBlob = blob != null && !string.IsNullOrWhiteSpace(blob) ? ParseByteArrayValue(blob) : null,
            FromTime = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("FromTime")!, ct),
            ToTime = await _dataStore.ParseDateTimeDbFormatAsync(row.Field<string>("ToTime")!, ct),
            AnalysisType = (AnalysisType) row.GetIntegerField("AnalysisType"),
            AnalysisId = new AnalysisId(row.Field<string>("AnalysisId")!),
            AnalysisScore = row.Field<double>("AnalysisScore") == -1d ? null : row.Field<double>("AnalysisScore"),
            InputQuality = row.Field<double>("InputQuality"),
            CollectionDetails = JsonConvert.DeserializeObject<IEnumerable<(DatatypeId, CollectionInfo)>>(row.Field<string>("CollectionDetails")!)!
        };

        // An unparsable PluginId throws DataStoreException, which ends the caller's stream at this
        // row.
        if (!Guid.TryParse(row.Field<string>("PluginId"), out var pluginId))
        {
            throw new DataStoreException("Failed to parse plugin id field");
        }

        analysisDatatypeItem.PluginId = pluginId;
        // new Version throws on a malformed string.
        analysisDatatypeItem.PluginVersion = new Version(row.Field<string>("PluginVersion")!);

        return analysisDatatypeItem;
    }

    /// <summary>
    /// Creates an IEnumerable instance which iterates the results of a query to retrieve alert results.
    /// </summary>
    /// <param name="fromTime">
    /// Filters results retrieved to be ones that are only greater than or equal to this time.
    /// </param>
    /// <param name="toTime">
    /// Filters results retrieved to be ones that are only less than or equal to this time.
    /// </param>
    /// <param name="datatypeId">
    /// Restricts results to just those matching the supplied datatype identifier.
    /// </param>
    /// <param name="ct">
    /// Cancel the operation if supported.
    /// </param>
    /// <returns>
    /// An IEnumerable instance which iterates the results.
    /// </returns>
    /// <remarks>
    /// The resulting IEnumerable instance is not guaranteed to be thread safe.
    /// </remarks>
    private async IAsyncEnumerable<(IAlertDatatypeItem, string?)> GetAlertListAsync(DatatypeId? datatypeId, DateTimeOffset fromTime,
                                                                                    DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Unlike the Timestamp queries, this matches on the alert window: FromTime >= fromTime and
        // ToTime <= toTime. Only alerts lying wholly inside the range are returned.
        var criteria = new List<(IDbDataParameter, string)>();

        var datatypeParam = await CreateParameterAsync("DatatypeId", datatypeId, ct);
        criteria.Add((datatypeParam, "="));

        var fromParam = await CreateParameterAsync("FromTime", fromTime, ct);
        criteria.Add((fromParam, ">="));

        var toParam = await CreateParameterAsync("ToTime", toTime, ct);
        criteria.Add((toParam, "<="));

        // Only rows with AlertType 1 are read.
        var alertTypeParam = await CreateParameterAsync("AlertType", 1L, DbType.Int64, ct);
        criteria.Add((alertTypeParam, "="));

        using DataSet alerts = await _dataStore.ReadRecordByReferenceAsync(AlertResults(), criteria, "AND", ct);

        var table = alerts.Tables[0];
        // An empty first table ends the stream without rows.
        if (table?.Rows?.Count is null or 0 || table.Rows[0] == null)
        {
            yield break;
        }

        foreach (DataRow row in table.AsEnumerable())
        {
            var item = await GetDataTypeItemFromRowAsync(row, ct);

            // Parameters is null when the column is null.
            yield return (item, row.Field<string>("Parameters"));
        }
    }
    #endregion
}
