/*
 * Two async streams read rows from the data store and turn each row into a domain object, yielding
 * them one at a time. Each method links the caller's token through LinkToken and waits for
 * notification support to start. It then builds (parameter, operator) pairs, joins them with AND,
 * reads one data set and yields one result per row of its first table. Custom alert requests are
 * limited to those whose Expires is at or after the current UTC time. Stream alerts are limited to
 * a reported-time window, and each one is returned with a generated report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager.Model;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata.Datatypes;
using Newtonsoft.Json;

using IDataManager = Torritix.TechHub.DataManager.Interfaces.IDataManager;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;

namespace Torritix.TechHub.Analytics.DataManager;

public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
{
    #region Streaming

    /// <inheritdoc />
    public async IAsyncEnumerable<CustomAlertRequestData> RetrieveCustomAlertRequestsAsync
    (
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId        itemId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        // The source from LinkToken is kept outside the try so the finally block can dispose it
        // whether enumeration completes, throws, or the consumer stops early.
        var cancellationTokenSource = LinkToken(cancellationToken);
        try
        {
            var linkedCancellationToken = cancellationTokenSource.Token;

            // No query is built until notification support reports it has started; the wait is
            // given the linked token.
            await _notificationSupport.WaitForStartAsync(linkedCancellationToken);

            _log.Trace($"{nameof(RetrieveCustomAlertRequestsAsync)}: Retrieving custom alert requests by client {clientAppId}...");


            var clientAppIdParam = await CreateParameterAsync(StorageFields.ClientAppId, clientAppId, linkedCancellationToken);
            var datatypeIdParam = await CreateParameterAsync(StorageFields.DatatypeId, datatypeId, linkedCancellationToken);
            // When itemId is All, no item filter is added: the entry is the default (null, null)
            // pair, which the Where on the predicates drops; otherwise the row's item id must
            // equal itemId.
            var itemParam = itemId.IsAll ? default((IDbDataParameter?, string?)) : (await CreateParameterAsync(StorageFields.ItemId, itemId, linkedCancellationToken), "=");

            (IDbDataParameter?, string?)[] dbParameters = [(clientAppIdParam, "="), (datatypeIdParam, "="), itemParam!, (await CreateParameterAsync(StorageFields.Expires, DateTimeOffset.UtcNow, linkedCancellationToken), ">=")];
            // Only the default item entry has both members null, so with an All item the four
            // entries become three: client, datatype and Expires >= now.
            var predicates = dbParameters.Where(p => p.Item1 != null || p.Item2 != null);

            // One read fetches every matching row; the data set lives until the enumerator is
            // disposed, so it stays valid while the consumer awaits between rows.
            using var dataSet = await _dataStore.ReadRecordByReferenceAsync(CustomAlerts(), predicates, "AND", linkedCancellationToken);

            // A null data set or a null first table ends the stream with no items instead of
            // throwing.
            var dataTable = dataSet?.Tables[0]?.AsEnumerable();
            if (dataTable == null)
            {
                yield break;
            }
            
            using var dataTableEnumerator = dataTable.GetEnumerator();
            // Rows are converted lazily, one per MoveNext of the consumer, so a consumer that
            // stops early never converts the remaining rows.
            while (dataTableEnumerator.MoveNext())
            {
                var dataRow = dataTableEnumerator.Current;
                var clientApp = new ClientAppId(dataRow.Field<string>(StorageFields.ClientAppId));
                var dataTypeId = new DatatypeId(dataRow.Field<string>(StorageFields.DatatypeId));
                var rowItemId = ItemIdFromString(dataRow.Field<string>(StorageFields.ItemId));
                var parameters = dataRow.Field<string>(StorageFields.Parameters);
                var requestId = new CustomAlertRequestId(dataRow.Field<string>(StorageFields.RequestId));
                var received = await _dataStore.ParseDateTimeDbFormatAsync(dataRow.Field<string>(StorageFields.Received), linkedCancellationToken);

                CustomAlertRequestData customAlertRequestData;
                // Duration is stored as text, so "01:30:00" parses to 90 minutes; text that does
                // not parse throws, ending the stream after any rows already yielded.
                if (!TimeSpan.TryParse(dataRow.Field<string>(StorageFields.Duration), out var duration))
                {
                    throw new ArgumentException("Failed to parse column \"Duration\" while loading a custom alert request");
                }

                customAlertRequestData = CustomAlertRequestData.Create(
                    clientApp,
                    dataTypeId,
                    rowItemId,
                    parameters,
                    requestId,
                    received,
                    duration);
                // Each rebuilt request is logged as indented JSON at trace level.
                _log.Trace($"Reconstructed request details: {JsonConvert.SerializeObject(customAlertRequestData, Formatting.Indented)}");
                yield return customAlertRequestData;
            }
        }
        finally
        {
            cancellationTokenSource?.Dispose();
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<(IAlertDatatypeItem Item, string ReportContent)> StreamAlertsExportAsync
    (
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        ClientAppId clientAppId,
        DatatypeId datatypeId,
        ItemId itemId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        _log.Verbose("StreamAlertsExportAsync");

        // Same token and disposal pattern as the custom alert stream: the finally block disposes
        // this source.
        var cancellationTokenSource = LinkToken(cancellationToken);
        try
        {
            var linkedCancellationToken = cancellationTokenSource.Token;

            await _notificationSupport.WaitForStartAsync(linkedCancellationToken);

            _log.Trace($"{nameof(StreamAlertsExportAsync)}: Exporting stream alert logs...");

            var clientAppIdParam = await CreateParameterAsync(StorageFields.ClientAppId, clientAppId);
            var datatypeIdParam = await CreateParameterAsync(StorageFields.DatatypeId, datatypeId);
            // An All item again yields the default pair that the predicate filter removes.
            var itemParam = itemId.IsAll ? default((IDbDataParameter?, string?)) : (await CreateParameterAsync(StorageFields.ItemId, itemId), "=");
            // Both bounds are exclusive: from 10:00 to 11:00 leaves out alerts reported at exactly
            // 10:00 or 11:00. The operator is given to CreateParameterAsync and also repeated in
            // the predicate pair.
            var reportedTimeFromParam = await CreateParameterAsync(StorageFields.ReportedTime, fromTime, comparison: ">");
            var reportedTimeToParam = await CreateParameterAsync(StorageFields.ReportedTime, toTime, comparison: "<");

            (IDbDataParameter?, string?)[] dbParameters = [(clientAppIdParam, "="), (datatypeIdParam, "="), itemParam!, (reportedTimeFromParam, ">"), (reportedTimeToParam, "<")];
            // Removes only the default item entry, leaving four or five AND-joined conditions.
            var predicates = dbParameters.Where(p => p.Item1 != null || p.Item2 != null);

            using var dataSet = await _dataStore.ReadRecordByReferenceAsync(StreamAlerts(), predicates, "AND", linkedCancellationToken);

            // As in the custom alert stream, a missing data set or table yields nothing.
            var dataTable = dataSet?.Tables[0]?.AsEnumerable();
            if (dataTable == null)
            {
                yield break;
            }

            using var dataTableEnumerator = dataTable.GetEnumerator();
            while (dataTableEnumerator.MoveNext())
            {
                var dataRow = dataTableEnumerator.Current;
                var alertId = new LogSearchAlertId(dataRow.Field<string>(StorageFields.AlertId));
                var clientApp = new ClientAppId(dataRow.Field<string>(StorageFields.ClientAppId));
                var dataTypeId = new DatatypeId(dataRow.Field<string>(StorageFields.DatatypeId));
                var rowItemId = ItemIdFromString(dataRow.Field<string>(StorageFields.ItemId));
                var eventName = dataRow.Field<string>(StorageFields.EventName);
                // Reading these as int? returns null for database nulls instead of throwing, so
                // alerts without a probability or usefulness value still load.
                var failureProbability = dataRow.Field<int?>(StorageFields.FailureProbability);
                var remainingUsefulness = dataRow.Field<int?>(StorageFields.RemainingUsefulness);
                // Both timestamps are stored as text in the store's date format and parsed through
                // the data store, one await each per row.
                var sourceReported = await _dataStore.ParseDateTimeDbFormatAsync(dataRow.Field<string>(StorageFields.SourceReported), linkedCancellationToken);
                var reported = await _dataStore.ParseDateTimeDbFormatAsync(dataRow.Field<string>(StorageFields.ReportedTime), linkedCancellationToken);

                // The item is given both the requested itemId, which may be All, and the item id
                // read from the row.
                var alertItem = new AlertDatatypeItem(
                        alertId,
                        clientApp,
                        dataTypeId,
                        itemId,
                        rowItemId,
                        eventName,
                        dataRow.Field<string>(StorageFields.Parameters),
                        dataRow.Field<string>(StorageFields.Details),
                        sourceReported,
                        reported,
                        dataRow.Field<string>(StorageFields.Source),
                        dataRow.Field<string>(StorageFields.SourceResults),
                        failureProbability,
                        dataRow.Field<string>(StorageFields.FailureDescription),
                        remainingUsefulness,
                        dataRow.Field<string>(StorageFields.RemainingUsefulnessDescription)
                );
                // The report is generated for each alert as it is built and returned with it as a
                // pair.
                var report = GenerateAlertReport(alertItem);
                yield return (alertItem, report);
            }
        }
        finally
        {
            // Runs when enumeration ends for any reason, releasing the linked token source.
            cancellationTokenSource?.Dispose();
        }
    }

    #endregion
}
