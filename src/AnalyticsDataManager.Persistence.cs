/*
 * Stores and reads the analytics data manager's persistent records through _dataStore: custom
 * alert requests, saved alert results with the client app ids that asked for them, links between
 * analyses and instrumentation rows, and per-datatype state. Each query is built from database
 * parameters made by CreateParameterAsync, and each read yields a DataSet whose first table is
 * walked row by row. Most public entry points first take a token source from LinkToken and await
 * _notificationSupport.WaitForStartAsync, so no query runs before the start signal completes. The
 * app-id savers first find a results row by its identifying columns, then write one link row per
 * client app id that points at that row's Id. Writes check the row counts the store returns and
 * turn failures into DtpException or DataStoreException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Torritix.TechHub.Sdk.Metadata;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.TechHub.Analytics.Database.Catalog;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.DataManager.Interfaces.Models;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Analytics.DataManager;

public sealed partial class AnalyticsDataManager : BaseDataManager,
    IDataManager,
    IRegistrationSupport,
    IStreamingSupport,
    IInitializationNotificationSupport,
    IDataManagement,
    IDatatypeStatePersistence,
    IConfigurationProfilePersistence
{
    #region Public Methods

    /// <inheritdoc />
    public async Task RemoveCustomAlertRequestAsync(CustomAlertRequestId requestId, CancellationToken cancellationToken)
    {
        using CancellationTokenSource cts = LinkToken(cancellationToken);
        // The source from LinkToken is disposed when this method returns, so ct is only used
        // inside it, both for the start wait and for the delete.
        CancellationToken ct = cts.Token;
        // Awaited before any parameter is built, so the store is not touched until the start
        // signal completes.
        await _notificationSupport.WaitForStartAsync(ct);

        _log.Trace($"{nameof(RemoveCustomAlertRequestAsync)}: Removing custom alert request with id {requestId}");

        // Matched with "=" against the RequestId column, so every row carrying this id is deleted,
        // not just one.
        IDbDataParameter param = await CreateParameterAsync(nameof(CustomAlertData.RequestId), requestId, ct);

        int rows = await _dataStore.DeleteRecordByReferenceAsync(CustomAlerts(), param, "=", cancellationToken: ct);

        // Zero rows means the id was unknown. Removing the same id twice therefore throws
        // NoRecordsDeletedException on the second call, after logging.
        if (rows == 0)
        {
            string msg = $"Cannot remove custom alert request with id {requestId} as it doesn't exist in the db";
            _log.Error("Cannot remove client request as it doesn't exist").Debug(msg);
            throw new NoRecordsDeletedException(msg);
        }

        string message = $"Removed {rows} requests with id {requestId}";

        // More than one deleted row means duplicate rows existed for one request id. The call
        // still succeeds, but rows=2 is logged as a warning "Removed 2 requests ...", while rows=1
        // is logged at info level.
        if (rows != 1)
        {
            _log.Warning(message);
        }
        else
        {
            _log.Info(message);
        }
    }


    /// <inheritdoc />
    async IAsyncEnumerable<CustomAlertRequestData> IDataManagement.RetrieveCustomAlertRequestsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using CancellationTokenSource cts = LinkToken(cancellationToken);

        // Waits on the linked token so that either the caller's token or the linked source can
        // stop the wait before the query runs.
        await _notificationSupport.WaitForStartAsync(cts.Token);

        // The three parameters are combined by the store into one equality filter on client app,
        // datatype and item.
        IDbDataParameter paramClientAppId = await CreateParameterAsync("ClientAppId", clientAppId, cts.Token);
        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(CustomAlertData.DatatypeId), datatypeId, cts.Token);
        IDbDataParameter paramItemId = await CreateParameterAsync(nameof(CustomAlertData.ItemId), itemId, cts.Token);

        (IDbDataParameter Param, string Operator)[] parameters =
        {
            (paramClientAppId, "="),
            (paramDatatypeId, "="),
            (paramItemId, "=")
        };

        using DataSet? dataSet = await _dataStore.ReadRecordByReferenceAsync(CustomAlerts(), parameters, cancellationToken: cts.Token);

        // firstRow is used only as an emptiness test. A null dataSet gives null on both sides of
        // the second test, so firstRow is null; an empty first table also gives null; otherwise it
        // is row 0.
        DataRow? firstRow = dataSet?.Tables[0].Rows.Count == 0 || dataSet?.Tables[0].Rows[0] == null ? null : dataSet.Tables[0].Rows[0];

        if (firstRow != null)
        {
            // All rows are walked here, not just the first one checked above.
            foreach (DataRow row in dataSet!.Tables[0].Rows)
            {
                CustomAlertRequestData? data = ItemSerializerNonGeneric.RehydrateCustomAlertRequest(row);

                // Rows that fail to rehydrate, or that rehydrate without Parameters, are skipped
                // silently, so the sequence can be shorter than the table.
                if (data?.Parameters != null)
                {
                    yield return data;
                }
            }
        }
        else
        {
            // When nothing matches, nothing is yielded; this only logs, it does not throw.
            _log.Info($"No custom alert requests found that match clientId '{clientAppId}':{datatypeId}:{itemId}");
        }
    }


    /// <inheritdoc />
    Task<IEnumerable<CustomAlertRequestData>> IDataManagement.LoadCustomAlertRequestsAsync(CancellationToken cancellationToken)
    {
        // The list is captured by resolveRequests and filled inside the Task.Run body below, so it
        // holds results only after that body has run.
        List<CustomAlertRequestData> requests = new();

        // The lambda below returns this Task, so Task.Run unwraps it and the caller's task
        // completes with the filled list rather than a nested task.
        Task<IEnumerable<CustomAlertRequestData>> resolveRequests()
        {
            return Task.Run<IEnumerable<CustomAlertRequestData>>(() => requests, cancellationToken);
        }

        return Task.Run(() =>
        {
            try
            {
                _log.Trace($"RetrieveCustomAlertRequestsAsync called");

                using CancellationTokenSource cts = LinkToken(cancellationToken);

                CancellationToken ct = cts.Token;
                // The start wait is blocked on synchronously because this body runs on a pool
                // thread inside Task.Run, not in an async method.
                Task task = _notificationSupport.WaitForStartAsync(ct);

                // If ct is cancelled, Wait throws OperationCanceledException, which is handled by
                // the first catch below.
                task.Wait(ct);

                // Reads the whole table with no filter, synchronously.
                DataSet? dataSet = _dataStore.ReadAllRecords(CustomAlerts());

                // An empty table completes with an empty list instead of an error.
                if (dataSet?.Tables[0].Rows.Count == 0)
                {
                    return resolveRequests();
                }

                // Unlike RetrieveCustomAlertRequestsAsync, requests with null Parameters are kept
                // here; only rows that fail to rehydrate are dropped.
                foreach (DataRow row in dataSet!.Tables[0].Rows)
                {
                    CustomAlertRequestData? data = ItemSerializerNonGeneric.RehydrateCustomAlertRequest(row);

                    if (data != null)
                    {
                        requests.Add(data);
                    }
                }

                return resolveRequests();
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so the returned task ends as cancelled rather than faulted.
                _log.Debug("Operation cancelled");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including store errors, reaches the caller as DtpException
                // wrapping the original.
                _log.Error("Problem loading custom requests").Debug(ex);
                throw new DtpException(ex);
            }
        }, cancellationToken);
    }


    /// <inheritdoc />
    public async IAsyncEnumerable<(IAlertDatatypeItem AlertDatatypeItem, string ClientAppIdList)> RetrieveSavedAlertDataForClientAsync(ClientAppId clientAppId,
        DatatypeId datatypeId, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using CancellationTokenSource cts = LinkToken(cancellationToken);

        // Nothing is queried until the start signal, the same as the other retrieval methods.
        await _notificationSupport.WaitForStartAsync(cts.Token);

        // The join read is given the AlertResultsRowId column and, below, the saved alert primary
        // key column, so that each result row can be tied back to its requesting app ids.
        const string columnNames = nameof(InstrumentedRequestingAppIds.AlertResultsRowId);

        IDbDataParameter paramClientAppId = await CreateParameterAsync(nameof(SavedAlertData.ClientAppId), clientAppId, cts.Token);
        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(SavedAlertData.DatatypeId), datatypeId, cts.Token);
        // These equality comparisons are joined by "AND". The date comparisons built next bound
        // Received inclusively, from fromTime (>=) to toTime (<=).
        IDbDataParameter paramItemId = await CreateParameterAsync(nameof(SavedAlertData.ItemId), itemId, cts.Token);

        (IDbDataParameter Param, string Operator)[] comparisons =
        {
            (paramClientAppId, "="),
            (paramDatatypeId, "="),
            (paramItemId, "=")
        };

        (IDbDataParameter Param, string Operator)[] dateComparisons =
        {
            (await CreateParameterAsync(SavedAlertData.Received, fromTime, cancellationToken), ">="),
            (await CreateParameterAsync(SavedAlertData.Received, toTime, cancellationToken), "<=")
        };

        using DataSet? result = await _dataStore.ReadRecordByJoinReferenceAsync(SavedAlertData.JoinTableName, SavedAlertData.TableName, columnNames,
            new[]
            {
                SavedAlertData.PrimaryKeyColumnName
            }, comparisons, joinType: null, "AND", "AND", dateComparisons, cancellationToken);

        // The ?? 0 turns a null result into a count of 0, so a missing DataSet takes the else
        // branch instead of throwing.
        if ((result?.Tables[0].Rows.Count ?? 0) > 0)
        {
            foreach (var row in result.Tables[0].AsEnumerable())
            {
                // Both lookups run for every row, but a row is yielded only when an alert item
                // could be built from it.
                IAlertDatatypeItem? alertDatatypeItem = await GetDataTypeItemFromRowAsync(row, cts.Token);
                // The row's primary key selects the app ids that requested this result, returned
                // as one string.
                string clientAppIdList = await LoadAlertRequestingAppIdsAsync(row.GetIntegerField(SavedAlertData.PrimaryKeyColumnName), cts.Token);

                if (alertDatatypeItem != null)
                {
                    yield return (alertDatatypeItem, clientAppIdList);
                }
            }
        }
        else
        {
            // An empty range yields nothing and is logged only at verbose level.
            _log.Verbose($"No data found for the specified date range for client {clientAppId} and {datatypeId}:{itemId}");
        }
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// Logs the item count and hands the items to AddRecordsAsync. Count() enumerates items once
    /// before AddRecordsAsync enumerates them again, so a lazily built sequence is evaluated twice.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "All the lines are too long if they aren't used this way.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:Parameters should be on same line or separate lines",
        Justification = """
                        A few places I don't split across lines or don't add a empty line at the end because it will be wrong and conflict when I'm changing the
                                        settings to suppress an error.
                        """)]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1512:Single-line comments should not be followed by blank line",
        Justification = "Blank lines conflict with the error suppression on the method")]
    private async Task SaveAnalysisDatatypeInternalAsync(DatatypeId datatypeId, IEnumerable<IAnalysisDatatypeItem> items, CancellationToken ct)
    {
        _log.Trace($"{nameof(SaveAnalysisDatatypeInternalAsync)}: saving {items.Count()} {datatypeId} Analysis datatype item(s)");

        await AddRecordsAsync(datatypeId, items, ct);
    }

    /// <summary>
    /// The alert counterpart of SaveAnalysisDatatypeInternalAsync: each item travels with its alert
    /// parameters. The logged Count() enumerates the sequence once before the save enumerates it
    /// again.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "All the lines are too long if they aren't used this way.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:Parameters should be on same line or separate lines",
        Justification = """
                        A few places I don't split across lines or don't add a empty line at the end because it will be wrong and conflict when I'm changing the
                                        settings to suppress an error.
                        """)]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1512:Single-line comments should not be followed by blank line",
        Justification = "Blank lines conflict with the error suppression on the method")]
    private async Task SaveAlertDatatypeInternalAsync(DatatypeId datatypeId, IEnumerable<(IAlertDatatypeItem Item, IAlertParameters Params)> items,
        CancellationToken ct)
    {
        _log.Trace($"{nameof(SaveAlertDatatypeInternalAsync)}: saving {items.Count()} {datatypeId} Alert datatype item(s)");

        await AddRecordsAsync(datatypeId, items, ct);
    }

    /// <summary>
    /// For each item, finds the analysis results row by AnalysisId and ItemId, then inserts one
    /// requesting-app-id row per client app id, each pointing at that row's Id.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "All the lines are too long if they aren't used this way.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:Parameters should be on same line or separate lines",
        Justification = """
                        A few places I don't split across lines or don't add a empty line at the end because it will be wrong and conflict when I'm changing the
                                        settings to suppress an error.
                        """)]
    private async Task SaveRequestingAnalysisAppIdsAsync(IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct)
    {
        foreach (var item in items)
        {
            IDbDataParameter paramAnalysisId = await CreateParameterAsync(nameof(IAnalysisDatatypeItem.AnalysisId), item.Item.AnalysisId, ct);
            IDbDataParameter paramItemId = await CreateParameterAsync(nameof(ItemId), item.Item.ItemId, ct);

            (IDbDataParameter Param, string Operator)[] parameters =
            {
                (paramAnalysisId, "="),
                (paramItemId, "=")
            };

            using DataSet? dataSet = await _dataStore.ReadRecordByReferenceAsync(AnalysisResults(), parameters, "AND", ct);

            // The same emptiness test as in the retrieval methods. If several rows match, only the
            // first row's Id is used.
            DataRow? row = dataSet?.Tables[0].Rows.Count == 0 || dataSet?.Tables[0].Rows[0] == null ? null : dataSet.Tables[0].Rows[0];

            // A missing row is logged and that item is skipped; the remaining items are still
            // processed and no exception is thrown.
            if (row == null)
            {
                _log.Error($"Failed to retrieve the row for a record we inserted: {item.Item.ItemId}, {item.Item.AnalysisId}");
                continue;
            }

            // The Id is read as a long and passed with DbType.Int64 so the link column receives a
            // 64-bit value.
            long rowId = row.GetIntegerField(nameof(RecordId.Id));

            foreach (ClientAppId clientAppId in item.ClientAppIds)
            {
                IDbDataParameter paramClientAppId = await CreateParameterAsync(nameof(ClientAppId), clientAppId, ct);
                IDbDataParameter paramRowId = await CreateParameterAsync(nameof(InstrumentedRequestingAppIds.AnalysisResultsRowId), rowId, DbType.Int64, ct);
                IDbDataParameter[] param = { paramClientAppId, paramRowId };

                // Each insert must report exactly one row. Any other count throws
                // DataStoreException and stops the remaining items and app ids; link rows written
                // before that point are not removed here.
                if (await _dataStore.CreateRecordByReferenceAsync(AnalysisRequestingAppIds(), param, ct) != 1)
                {
                    throw new DataStoreException("Failed to store client and row!");
                }
            }
        }
    }

    /// <summary>
    /// The alert version of SaveRequestingAnalysisAppIdsAsync. Its lookup also matches the alert
    /// parameters, so the same alert and item saved with different parameters map to different
    /// result rows.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "All the lines are too long if they aren't used this way.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:Parameters should be on same line or separate lines",
        Justification = """
                        A few places I don't split across lines or don't add a empty line at the end because it will be wrong and conflict when I'm changing the
                                        settings to suppress an error.
                        """)]
    private async Task SaveRequestingAlertAppIdsAsync(IEnumerable<(ItemAndAppIds<IAlertDatatypeItem>, IAlertParameters)> items, CancellationToken ct)
    {
        foreach ((ItemAndAppIds<IAlertDatatypeItem> AlertItem, IAlertParameters Params) item in items)
        {
            IDbDataParameter paramAlertId = await CreateParameterAsync(nameof(IAlertDatatypeItem.AlertId), item.AlertItem.Item.AlertId, ct);
            IDbDataParameter paramItemId = await CreateParameterAsync(nameof(ItemId), item.AlertItem.Item.ItemId, ct);
            // The parameters are serialized to JSON with JsonConvert and compared as text with
            // "=". A row is found only if its stored Parameters text equals this serialization
            // exactly.
            IDbDataParameter paramParams = await CreateParameterAsync("Parameters", JsonConvert.SerializeObject(item.Params), ct);

            (IDbDataParameter Param, string Operator)[] parameters =
            {
                (paramAlertId, "="),
                (paramItemId, "="),
                (paramParams, "=")
            };

            using DataSet? dataSet = await _dataStore.ReadRecordByReferenceAsync(AlertResults(), parameters, "AND", ct);

            // Null dataSet or empty table gives null; if several rows match, the first is used.
            DataRow? row = dataSet?.Tables[0].Rows.Count == 0 || dataSet?.Tables[0].Rows[0] == null ? null : dataSet.Tables[0].Rows[0];

            if (row == null)
            {
                // The item is skipped after logging, so its app ids are never linked.
                _log.Error($"Failed to retrieve the row for a record we inserted: {item.AlertItem.Item.ItemId}, {item.AlertItem.Item.AlertId}");
                continue;
            }

            long rowId = row.GetIntegerField(nameof(RecordId.Id));

            foreach (ClientAppId clientAppId in item.AlertItem.ClientAppIds)
            {
                IDbDataParameter paramClientAppId = await CreateParameterAsync(nameof(ClientAppId), clientAppId, ct);
                IDbDataParameter paramRowId = await CreateParameterAsync(nameof(InstrumentedRequestingAppIds.AlertResultsRowId), rowId, DbType.Int64, ct);
                IDbDataParameter[] param = { paramClientAppId, paramRowId };

                // A count other than 1 aborts the whole batch with DataStoreException.
                if (await _dataStore.CreateRecordByReferenceAsync(AlertRequestingAppIds(), param, ct) != 1)
                {
                    throw new DataStoreException("Failed to store client and row!");
                }
            }
        }
    }
    /// <summary>
    /// Inserts one custom alert row, with one parameter per column, and returns the store's
    /// affected-row count. Unlike the public methods, it does not wait for the start signal itself.
    /// </summary>
    private async Task<int> CreateCustomAlertRequestAsync(CustomAlertRequestData request, CancellationToken ct)
    {
        // Checked before any parameter is built, so a cancelled call does no work.
        ct.ThrowIfCancellationRequested();

        IDbDataParameter paramClientAppId = await CreateParameterAsync(nameof(CustomAlertData.ClientAppId), request.ClientAppId, ct);
        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(CustomAlertData.DatatypeId), request.DatatypeId, ct);
        IDbDataParameter paramItemId = await CreateParameterAsync(nameof(CustomAlertData.ItemId), request.ItemId, ct);
        IDbDataParameter paramRequestId = await CreateParameterAsync(nameof(CustomAlertData.RequestId), request.RequestId, ct);
        IDbDataParameter paramReceived = await CreateParameterAsync(nameof(CustomAlertData.Received), request.Received, ct);
        IDbDataParameter paramExpires = await CreateParameterAsync(nameof(CustomAlertData.Expires), request.Expires, ct);
        IDbDataParameter paramDuration = await CreateParameterAsync(nameof(CustomAlertData.Duration), request.Duration, ct);
        // Parameters are stored as a JSON string. RetrieveCustomAlertRequestsAsync later drops
        // rehydrated rows whose Parameters come back null.
        string parameters = JsonConvert.SerializeObject(request.Parameters);
        IDbDataParameter paramParameters = await CreateParameterAsync(nameof(CustomAlertData.Parameters), parameters, ct);

        IDbDataParameter[] param =
        {
            paramClientAppId,
            paramDatatypeId,
            paramItemId,
            paramRequestId,
            paramReceived,
            paramExpires,
            paramDuration,
            paramParameters
        };

        try
        {
            // The count is returned as given; this method does not check that it equals 1.
            return await _dataStore.CreateRecordByReferenceAsync(CustomAlerts(), param, ct);
        }
        catch (Exception ex)
        {
            // The request id is logged at error level and the exception at debug level, then it is
            // wrapped in DtpException.
            _log.Error($"Failed to create a record for request {request.RequestId}")
                .Debug(ex);

            throw new DtpException(ex);
        }
    }

    #endregion

    #region Analysis Links

    /// <summary>
    /// Links one analysis id to each instrumentation results row id and returns the sum of the
    /// affected counts. For example, three ids that each insert one row return 3, and an empty
    /// rowIds returns 0 without calling the store. It does not wait for the start signal.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "This pretty clearly identifies the value pairs so I left it as is.")]
    public async Task<int> AddCollectionAnalysisIdsAsync(AnalysisId analysisId, IEnumerable<long> rowIds,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var rowsAffected = 0;
        IDbDataParameter paramAnalysisId = await CreateParameterAsync(nameof(AnalysisId), analysisId, ct);

        // One array is reused on every pass: slot 0 always holds the same analysis id parameter,
        // and slot 1 is replaced with the current row id.
        IDbDataParameter[] parameters = new IDbDataParameter[2];

        foreach (long id in rowIds)
        {
            parameters[0] = paramAnalysisId;
            // Row ids are passed as DbType.Int64, matching how SaveRequestingAnalysisAppIdsAsync
            // passes result row ids.
            parameters[1] = await CreateParameterAsync(nameof(ItemInstrumentedData.InstrumentationResultsRowId), id, DbType.Int64, ct);

            try
            {
                // Each insert's count is added, so the total reflects what the store reported, not
                // the number of ids.
                rowsAffected += await _dataStore.CreateRecordByReferenceAsync(AnalysisIdsReference(), parameters, ct);
            }
            catch (Exception ex)
            {
                // The first failing id stops the loop. Rows inserted before it are not undone
                // here, and the partial count is not returned.
                _log.Error($"Failed to create a record for row id {id}")
                    .Debug(ex);

                throw new DtpException(ex);
            }
        }

        return rowsAffected;
    }

    /// <summary>
    /// Runs SaveRequestingAnalysisAppIdsAsync inside the callback given to
    /// ResolveXInTransactionFromPoolAsync and returns that task; the storage controller passed to
    /// the callback is not used.
    /// </summary>
    public Task UpdateAnalysisWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items, CancellationToken ct)
    {
        return Using.ResolveXInTransactionFromPoolAsync(async storageController =>
        {
            await SaveRequestingAnalysisAppIdsAsync(items, ct);
        });
    }

    #endregion Analysis Links

    #region Datatype State Methods

    /// <summary>
    /// Inserts a new datatype row holding id, name, version and state. It never updates an existing
    /// row, so SaveIfNotFoundDatatypeStateAsync checks for an existing row before calling it.
    /// </summary>
    private async Task SaveDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState, CancellationToken ct)
    {
        using CancellationTokenSource linkedTokenSource = LinkToken(ct);
        await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

        // Save or update datatypeState
        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(DatatypeId), datatypeId, ct);
        IDbDataParameter paramName = await CreateParameterAsync(nameof(Name), name, ct);
        IDbDataParameter paramVersion = await CreateParameterAsync(nameof(Version), version, ct);
        // The enum is stored as its integer value with DbType.Int32;
        // SaveIfNotFoundDatatypeStateAsync casts the State column back to DatatypeState when
        // reading.
        IDbDataParameter paramDatatypeState = await CreateParameterAsync("State", (int)datatypeState, DbType.Int32, ct);

        IDbDataParameter[] parameters =
        {
            paramDatatypeId,
            paramName,
            paramVersion,
            paramDatatypeState
        };

        try
        {
            // The affected-row count is not checked; only an exception counts as failure.
            await _dataStore.CreateRecordByReferenceAsync(Datatypes(), parameters, linkedTokenSource.Token);
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to save state for datatypeId {datatypeId}")
                .Debug(ex);

            // The datatype id is logged, and the original exception reaches the caller wrapped in
            // DtpException.
            throw new DtpException(ex);
        }

        _log.Trace($"Datatype State for {datatypeId} set to {datatypeState}");
    }

    /// <summary>
    /// Reads the rows for this datatype id: one row keeps the existing state, no rows inserts the
    /// given state, and any other count throws. For example, two rows for the same id raise
    /// DataStoreException, and nothing is written.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "This pretty clearly identifies the value pairs so I left it as is.")]
    public async Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState datatypeState,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedTokenSource = LinkToken(cancellationToken);
        await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

        // Check to see if the state already exists...
        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(DatatypeId), datatypeId, cancellationToken);

        (IDbDataParameter Param, string Operator)[] criteria =
        {
            (paramDatatypeId, "=")
        };

        using DataSet? dataSet = await _dataStore.ReadRecordByReferenceAsync(Datatypes(), criteria, cancellationToken: linkedTokenSource.Token);

        // The null-forgiving operator assumes the store always returns a DataSet for this read.
        int count = dataSet!.Tables[0].Rows.Count;

        if (count == 1)
        {
            // The stored state is logged, and the datatypeState argument is ignored when a row
            // already exists.
            _log.Verbose($"DatatypeId {datatypeId} has default state: {((DatatypeState)dataSet.Tables[0].AsEnumerable().First().GetIntegerField("State"))}");
            return;
        }

        if (count == 0)
        {
            // The linked token is passed on, and SaveDatatypeStateAsync waits for the start signal
            // again before inserting.
            await SaveDatatypeStateAsync(datatypeId, name, version, datatypeState, linkedTokenSource.Token);

            _log.Debug($"Datatype {datatypeId} with state {datatypeState} saved");

            return;
        }

        throw new DataStoreException($"An unexpected number of rows ({count}) correspond to datatypeId {datatypeId}");
    }

    /// <summary>
    /// Sets the State column on rows whose DatatypeId matches. Returns true only when exactly one
    /// row changed: 0 rows (an unknown id) returns false, and more than one row logs a warning and
    /// also returns false.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1118:Parameter should not span multiple lines",
        Justification = "This pretty clearly identifies the value pairs so I left it as is.")]
    public async Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState datatypeState, CancellationToken cancellationToken)
    {
        using CancellationTokenSource linkedTokenSource = LinkToken(cancellationToken);
        await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

        IDbDataParameter paramDatatypeId = await CreateParameterAsync(nameof(DatatypeId), datatypeId, cancellationToken);

        IDbDataParameter[] parameters =
        {
            await CreateParameterAsync("State", (int)datatypeState, DbType.Int32, cancellationToken)
        };

        // paramDatatypeId is the match key and the array lists the columns to set, so only State
        // changes.
        int rows = await _dataStore.UpdateRecordByReferenceAsync(Datatypes(), paramDatatypeId, parameters, linkedTokenSource.Token);

        if (rows > 1)
        {
            _log.Warning($"Updated more than one datatype with id {datatypeId}");
        }

        return rows == 1;
    }

    #endregion
}
