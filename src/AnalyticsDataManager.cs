/*
 * Stores analysis and alert result items in a data store, records which client applications asked
 * for each item, streams newly saved analysis items to consumers, links alerts to result rows and
 * saves custom alert requests. A readiness gate built in the constructor holds seven conditions,
 * and every public data method except the client-scoped retrieval and row-id lookup awaits that
 * gate before touching the store. Setup runs in this order: create the analytics tables, register
 * the known applications, then register the configuration profiles, and signal readiness only once
 * every gate condition holds. Retrieval is layered, so daily loading calls the per-item retrieval,
 * which selects timestamped rows from the datatype's resource.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager.DataStoreResources;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInformation;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.DataStoreSupport;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.FrameworkPluginInterfaces.Preferences;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Data.Analytics.DataManager.Analytics;
using Torritix.TechHub.Sdk.Exceptions;
using Newtonsoft.Json;
using static Torritix.TechHub.Sdk.Common.ApplicationContracts;
using Torritix.Client.Framework.Common.Exceptions;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.TechHub.Analytics.DataManager.Model;
using Torritix.TechHub.Common.Configurations;
using Torritix.TechHub.DataManager.Interfaces.Exceptions;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Constants;
using Torritix.TechHub.Sdk.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;

namespace Torritix.TechHub.Analytics.DataManager;

[DtpPlugin("{7655467a-8988-4e0b-879a-db79ca2d6c4a}", Name, Description)]
[DtpPublisher]
[PublishedInterface(typeof(IDataManager))]
[PluginRequires(Id = "{024189cd-e1fe-49a9-b07e-e0d9ac262945}", Version = "2.2.2.7456",
    AllowDynamicResolving = true)]
public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager, IRegistrationSupport, IStreamingSupport,
    IInitializationNotificationSupport, IDataManagement, IDatatypeStatePersistence, IConfigurationProfilePersistence,
    IAgentPlugin, IFrameworkPlugin
{
    private const string Name = "Analytics Data Manager Plugin";
    /// <summary>
    /// Identifier handed to the base constructor for this plugin's log output.
    /// </summary>
    private const string LogId = "AnalyDataManager";

    /// <summary>
    /// Returns an already completed ValueTask wrapping a fixed thirty-day field, so callers never
    /// actually wait on it.
    /// </summary>
    public ValueTask<TimeSpan> GetRetentionDurationAsync() => new(_retentionDuration);
    private readonly TimeSpan _retentionDuration = TimeSpan.FromDays(30);
    
    private const string Description = "Provides access to analytics data and entity methods";

    /// <summary>
    /// Set only when the base reports Ready, and it is the first of the seven gate conditions.
    /// </summary>
    private bool _baseInitialized;

    // Analytics 
    private RegisteredObject? _analysisResults;
    /// <summary>
    /// The registered objects are checked in pairs by the gate, so analysis and alert objects must
    /// both be non-null before that condition passes.
    /// </summary>
    private RegisteredObject? _alertResults;
    private RegisteredObject? _analysisIdsReference;
    private RegisteredObject? _alertIdsReference;

    /// <summary>
    /// The requesting-app objects form one gate condition as a pair, like the result and
    /// id-reference objects above.
    /// </summary>
    private RegisteredObject? _analysisRequestingAppIds;
    private RegisteredObject? _alertRequestingAppIds;

    /// <summary>
    /// The datatypes, configuration profiles and custom alerts each form a gate condition of their
    /// own.
    /// </summary>
    private RegisteredObject? _datatypes;

    private RegisteredObject? _customAlerts;

    private ConfigurationProfileDataManagerHelper? _configurationProfiles;
    
    /// <summary>
    /// Readiness gate that every awaiting data method blocks on, and the source of this class's
    /// initialization notification.
    /// </summary>
    private readonly InitializationNotificationSupport _notificationSupport;

    /// <summary>
    /// The base list of known applications plus one extra sub-agent entry; written to the store
    /// during setup by AddKnownAppsAsync.
    /// </summary>
    private readonly List<ClientApplication> _knownApplications =
        [..KnownApplications, new ClientApplication(new ClientAppId("{675f1370-b7ce-4113-8d6e-a128ee3bb74b}"), "SampleSubAgent")];

    /// <summary>
    /// Two active profiles written by AddConfigurationProfilesAsync, which setup always calls after
    /// the application list has been written; the second profile carries no datatype ids.
    /// </summary>
    private readonly List<ConfigurationProfile> _knownConfigurationProfiles =
    [
        new()
        {
            ProfileId = new ProfileId("{087caa3e-1d04-4ac5-ab49-027a314bbfa3}"),
            ProfileName = "DDV_Data_Parity",
            AssociatedClientApplications = [ Application("DDVLite") ],
            DatatypeIds = GetDdvLiteDatatypeIds(),
            State = ProfileState.Active
        },
        new()
        {
            ProfileId = new ProfileId("{75093bec-c81f-43ba-b2d1-885c29552202}"),
            ProfileName = "Generic_Profile",
            AssociatedClientApplications = [new ClientApplication(new ClientAppId("{675f1370-b7ce-4113-8d6e-a128ee3bb74b}"), "SampleSubAgent")],
            DatatypeIds = [],
            State = ProfileState.Active,
        },
    ];

    /// <summary>
    /// Registers as both producer and consumer, builds the gate, wires notifications and starts
    /// setup in the background, so the constructor returns before setup finishes.
    /// </summary>
    public AnalyticsDataManager(IAgent agent)
        : base(LogId, SupportFlags.Producer | SupportFlags.Consumer, "Analytics")
    {
        // InitializationConditionsMet needs every one of these seven lambdas to return true, and
        // each one reads fields that setup fills in.
        _notificationSupport =
            new InitializationNotificationSupport(this, _log,
            [
                () => _baseInitialized,
                () => _analysisResults is not null && _alertResults is not null,
                () => _analysisIdsReference is not null && _alertIdsReference is not null,
                () => _analysisRequestingAppIds is not null && _alertRequestingAppIds is not null,
                () => _datatypes is not null,
                () => _configurationProfiles is not null,
                () => _customAlerts is not null
            ]);

        // Base initialization changes are routed to OnInitializationStateNotification.
        base.InitializationStateNotification += OnInitializationStateNotification;

        // Re-raises the gate's notification through this class's own event, passing the original
        // sender and arguments along.
        _notificationSupport.InitializationStateNotification += (s, e)
            => this.SafeInvoke(InitializationStateNotification, s, e);

        // Fire-and-forget setup task; nothing awaits it, so failures surface only in the log.
        Task.Run(async () =>
        {
            // Waits on the gate's start before any store work, without a cancellation token.
            await _notificationSupport.WaitForStartAsync(CancellationToken.None);

            // With no registration support the task logs and ends, and neither tables nor apps are
            // created here.
            if (_registrationSupport is null)
            {
                _log.Error("Registration support failed to get constructed.");
                return;
            }

            // Runs setup only when the agent has already started; otherwise this task does nothing
            // more.
            if (agent.OnStart)
            {
                _log.Trace("Agent has already started, adding known applications & configuration profiles...");

                try
                {
                    // Tables must exist before the application and profile records can be written
                    // into them, so this step comes first.
                    await CreateAnalyticsTablesAsync().StopWith(_tokenSource);
                    await AddKnownAppsAsync(_knownApplications, _tokenSource.Token);
                    await AddConfigurationProfilesAsync(_knownConfigurationProfiles, _tokenSource.Token);

                    // Readiness is signalled only if all seven conditions hold; otherwise this
                    // path stays silent.
                    if (_notificationSupport.InitializationConditionsMet())
                    {
                        _notificationSupport.SignalInitialization();
                    }
                }
                catch (Exception e)
                {
                    _log.Error("An exception occurred while initializing AnalyticsDataManager")
                        .Debug(e);
                }
            }
        });
    }

    /// <summary>
    /// Static plugin descriptor built fresh on each call, reporting the plugin as enabled.
    /// </summary>
    public AgentPluginInfo GetAgentPluginInfo()
        => new()
        {
            PluginName = Name,
            PluginGuid = PluginInformation.Analytics.DataManager.Guid,
            PluginVersion = "2.2.2.7456",
            PluginDescription = Description,
            PluginEnabled = true,
            PluginApiVersion = "2.2.2.7456"
        };

    /// <summary>
    /// The Disposable logs the Started message when it is disposed at the end of the method, and no
    /// other work happens here.
    /// </summary>
    public void OnStartPlugin()
    {
        _log.Trace("OnStartPlugin: Starting...");
        using var _ = new Disposable(() => _log.Trace("OnStartPlugin: Started"), _log);
    }

    /// <summary>
    /// After the first call the token source is null, so the null-conditional calls make any later
    /// stop a no-op.
    /// </summary>
    public void OnStopPlugin()
    {
        _log.Trace("OnStopPlugin: Stopping...");
        using var _ = new Disposable(() => _log.Trace("OnStopPlugin: Stopped"), _log);
        _tokenSource?.Cancel();
        _tokenSource?.Dispose();
        _tokenSource = null;
    }

    #region - DataManager Events and Methods -

    /// <summary>
    /// Same setup sequence as the constructor's background task, but run synchronously with Wait;
    /// every state other than Ready returns immediately.
    /// </summary>
    private void OnBaseInitialized(InitializationState state)
    {
        if (state != InitializationState.Ready)
        {
            return;
        }

        // Only reached for Ready, so this sets the first gate condition to true.
        _baseInitialized = state is InitializationState.Ready;

        try
        {
            // A cancelled token makes Wait throw OperationCanceledException, which the catch below
            // logs, and setup stops at that step.
            CreateAnalyticsTablesAsync(_tokenSource.Token).Wait(_tokenSource.Token);

            AddKnownAppsAsync(_knownApplications, _tokenSource.Token).Wait(_tokenSource.Token);

            AddConfigurationProfilesAsync(_knownConfigurationProfiles, _tokenSource.Token).Wait(_tokenSource.Token);

            if (_notificationSupport.InitializationConditionsMet())
            {
                _notificationSupport.SignalInitialization();
            }
        }
        catch (Exception ex)
        {
            _log.Error("An exception occurred while initializing AnalyticsDataManager")
                .Debug(ex);
        }
    }

    /// <summary>
    /// Same rows as the id-returning variant, with the row id dropped.
    /// </summary>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveSavedAnalysisDataAsync(
        DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken)
        => RetrieveSavedAnalysisDataWithIdsAsync(datatypeId, itemId, from, to, cancellationToken).Select(x => x.item);

    /// <summary>
    /// Yields each matching store row with its row id, casting the stored timestamp item to an
    /// analysis item.
    /// </summary>
    public async IAsyncEnumerable<(long rowId, IAnalysisDatatypeItem item)> RetrieveSavedAnalysisDataWithIdsAsync(
        DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset from, DateTimeOffset to,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Links the caller's token with the manager's own; the link is disposed when enumeration
        // ends or is abandoned.
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        var log = _log.Method().Parameters(datatypeId)
            .Info("Retrieving saved analysis data for an interval...").L;
        log.Trace("Retrieving saved analysis data for a time interval...");

        // Each datatype has its own namespace, which resolves to the resource that holds its rows.
        var nameSpace = NameSpaces.DatatypeReference(datatypeId);
        var resource = await NameSpaces.GetResource(nameSpace, _dataStore, ct);
        var fromStr = from.ToUtcFormatString();
        var toStr = to.ToUtcFormatString();

        // The parameters filter by item id and by the from–to interval.
        var selectByTimestampParams = await this.GetItemTimestampParametersAsync(itemId, from, to, ct);
        await foreach ((long rowId, ITimestampItem item) in resource
            .SelectAsync<ITimestampItem>(selectByTimestampParams, ct))
        {
            log.Parameters(item.ItemId)
                .Info($"...yielding item ({fromStr} - {toStr})...");
            // The cast throws InvalidCastException if a stored row does not implement
            // IAnalysisDatatypeItem.
            yield return (rowId, (IAnalysisDatatypeItem)item);
        }
    }

    /// <summary>
    /// First finds the distinct items with data in the window, then streams each item's rows, so
    /// the output comes grouped item by item.
    /// </summary>
    public async IAsyncEnumerable<IAnalysisDatatypeItem> LoadDailyAnalysisDataAsync(
        DatatypeId datatypeId,
        DateTimeOffset fromTime, DateTimeOffset toTime,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        _log.Parameters(datatypeId).Trace("Loading daily analysis data for a time interval...");

        var nameSpace = NameSpaces.DatatypeReference(datatypeId);
        var resource = await NameSpaces.GetResource(nameSpace, _dataStore, ct);

        // Only the two time bounds are passed in, named fromTime and toTime through nameof.
        var selectByTimestampParams = new List<IDbDataParameter>();
        selectByTimestampParams.Add(await CreateParameterAsync(nameof(fromTime), fromTime, ct));
        selectByTimestampParams.Add(await CreateParameterAsync(nameof(toTime), toTime, ct));

        await foreach ((string itemUriStr, _) in resource.SelectDistinctByTimestampItemAsync(selectByTimestampParams, ct))
        {
            // Item ids arrive as URI strings, and the Guid query-string parameter becomes the
            // ItemId.
            var itemGuid = QueryString.Parse(itemUriStr)[QueryStringParameterNames.Guid];

            // A URI without that parameter is logged and skipped, and the remaining items are
            // still returned.
            if (itemGuid is null)
            {
                _log.Error($"The processor ItemId requested '{itemUriStr}' is malformed. Expected 'Guid' query string parameter is missing.");
                continue;
            }

            var itemId = new ItemId(itemGuid);
            // Passes the linked token on, and the callee links it again with the manager's token.
            var data = RetrieveSavedAnalysisDataAsync(datatypeId, itemId, fromTime, toTime, ct);
            await foreach (var item in data)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Saves the items, then the requesting app ids, and after both finish starts streaming in the
    /// background; the input sequence is enumerated several times along the way.
    /// </summary>
    public async Task SaveAnalysisDatatypeAsync(DatatypeId datatypeId,
        IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> itemAndAppIdCollection,
        CancellationToken cancellationToken)
    {
        // An empty collection is logged and the method returns before waiting on the gate.
        if (!itemAndAppIdCollection.Any())
        {
            _log.Error("SaveAnalysisDatatypeAsync - empty item collection");
            return;
        }

        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        // Distinct means an item requested by several apps is saved once, while every app entry is
        // still recorded on the next line.
        await SaveAnalysisDatatypeInternalAsync(datatypeId, itemAndAppIdCollection.Select(x => x.Item).Distinct(), ct);
        await SaveRequestingAnalysisAppIdsAsync(itemAndAppIdCollection, ct);

        // The method returns without awaiting streaming; the continuation logs only faulted runs,
        // so a cancelled run produces no log.
        _ = Task.Run(async () =>
        {
            // Groups entries by item id, so entries for items A, A and B become two groups: A with
            // two entries and B with one.
            var streamData =
                from x in itemAndAppIdCollection
                group x by x.Item.ItemId into g
                let items = g.Select(x => x)
                select (itemId: g.Key, items);

            // Uses its own link to the caller's token because the outer link is disposed when this
            // method returns.
            using var streamCts = base.LinkToken(cancellationToken);
            await base.StreamDataAsync(datatypeId,
                 from o in streamData
                 where o.items.Any()
                 select (o.itemId, o.items.Select(i => i.Item)),
                 streamCts.Token);
        }, ct).ContinueWith(t => _log.Error("Streaming the saved analysis data failed").Debug(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
    
    /// <summary>
    /// Returns an item's rows only if the given client app is among the apps recorded as requesting
    /// that item; otherwise it returns an empty sequence.
    /// </summary>
    public async IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveSavedAnalysisDataForClientAsync(
           ClientAppId clientAppId,
           DatatypeId datatypeId, ItemId itemId,
           DateTimeOffset fromTime, DateTimeOffset toTime,
                [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var log = _log.Parameters(clientAppId, datatypeId, itemId)
            .Info("Retrieving the saved Analysis Datatype items for a specified time interval...").L;

        //verify datatype exists
        if (!await DatatypeExistsAsync(datatypeId, cancellationToken))
        {
            // As this is an async iterator, this and the next exception are thrown on the first
            // MoveNextAsync, not when the method is called.
            throw new DatatypeNotFoundException(datatypeId);
        }

        //verify client requesting app id data exists 
        var requestingAppIds = await GetRequestingAnalysisAppIdsAsync(datatypeId, itemId, cancellationToken);
        // No requesting-app entries at all for the item is reported as the client app not being
        // found.
        if (!requestingAppIds.Any())
        {
            throw new ClientAppIdNotFoundException(clientAppId);
        }

        //find the row ids for items matching specified datatype, itemId, fromTime, and ToTime
        var rowIds = from item in RetrieveSavedAnalysisDataWithIdsAsync(datatypeId, itemId, fromTime, toTime, cancellationToken)
                     select item.rowId;

        //get the row ids for all of that item's corresponding RequestingAppIds 
        var appIdsRowIds = from appIdEntry in requestingAppIds
                           where appIdEntry.appItemInfo != null
                           where ((AnalysisRequestingAppEntry)appIdEntry.appItemInfo).DatatypeId == datatypeId
                           where ((AnalysisRequestingAppEntry)appIdEntry.appItemInfo).ItemId == itemId
                           select appIdEntry.recordId;

        // Keeps result row ids that equal the record id of a requesting-app entry for the same
        // datatype and item.
        var matchingRowIds = from rowIdsEntry in rowIds
                             join appIdsRowIdsEntry in appIdsRowIds on rowIdsEntry equals appIdsRowIdsEntry
                             select rowIdsEntry;

        //check to see if the requesting client app id contains the item row id
        bool isRequestingClientAppId = false;
        // Stops at the first matching row: with result rows 5 and 7 and entries recorded at 7 that
        // include the client, the loop ends at 7.
        await foreach (var id in matchingRowIds)
        {
            // Rescans the whole requesting-app list for each matched row id.
            var appIds = from appIdEntry in requestingAppIds where (appIdEntry.appItemInfo is not null) && (appIdEntry.recordId == id) select appIdEntry.appItemInfo!.AppId;
            foreach (var appId in appIds)
            {
                log.Trace(message: $"Comparing AppId in RequestingAppIds table '{appId}' to requesting ClientAppId '{clientAppId}'...");
                if (appId == clientAppId)
                {
                    log.Info($"RequestingAppId '{appId}' matches requesting ClientAppId '{clientAppId}'. Adding item to list to be returned...");
                    isRequestingClientAppId = true;
                    break;
                }
            }

            if (isRequestingClientAppId)
            {
                break;
            }
        }

        // On a match the store is queried a second time, and every row in the interval is yielded.
        if (isRequestingClientAppId)
        {
            var items = RetrieveSavedAnalysisDataWithIdsAsync(datatypeId, itemId, fromTime, toTime, cancellationToken);
            await foreach (var item in items)
            {
                yield return item.item;
            }
        }
    }

    /// <summary>
    /// Yields one row id per input item, in input order, using a new dictionary for each item.
    /// </summary>
    public async IAsyncEnumerable<long> RetrieveAnalysisDataIdsAsync(
        DatatypeId datatypeId,
        IEnumerable<IAnalysisDatatypeItem> items,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;

        foreach (var item in items)
        {
            // The capacity counts the whole input, which enumerates the items again on every pass.
            Dictionary<ItemId, long> rowIdsPerItem = new(items.Count());
            // A second row id for the same item makes Add throw ArgumentException, and no row at
            // all makes the indexer below throw KeyNotFoundException.
            await foreach (var rowId in RetrieveRowIdsOfItemAsync(datatypeId, item, ct))
            {
                rowIdsPerItem.Add(item.ItemId, rowId);
            }

            yield return rowIdsPerItem[item.ItemId];
        }
    }

    #endregion

    #region - Alert DataManager Events and Methods -

    /// <summary>
    /// Saves the distinct alert items with their parameters first, then records the requesting app
    /// ids for every entry.
    /// </summary>
    public async Task SaveAlertDatatypeAsync(DatatypeId datatypeId,
        IEnumerable<(ItemAndAppIds<IAlertDatatypeItem> Item, IAlertParameters alertParameters)> items,
        CancellationToken cancellationToken)
    {
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        await SaveAlertDatatypeInternalAsync(datatypeId,
            items.Select(x => (x.Item.Item, x.alertParameters)).Distinct(), ct);
        await SaveRequestingAlertAppIdsAsync(items.Select(x => (x.Item, x.alertParameters)), ct);
    }

    /// <summary>
    /// Writes one alert-to-result link record per row id and returns the total of the affected-row
    /// counts, which is 0 for empty input.
    /// </summary>
    public async Task<int> AddCollectionAndAnalysisAlertIdsAsync(AlertId alertId,
        IEnumerable<(string interfaceName, long rowId)> rowIds, CancellationToken cancellationToken)
    {
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        var rowsAffected = 0;

        var paramAlertId = await CreateParameterAsync("AlertId", alertId, ct);

        // One array is reused across iterations; slot 0 always holds the same alert id parameter.
        var parameters = new IDbDataParameter[3];
        foreach ((string interfaceName, long rowId) in rowIds)
        {
            // An unknown interface name throws ArgumentException outside the try, so it is not
            // wrapped, and any links written before it stay in place.
            var tableName =
                interfaceName switch
                {
                    nameof(ICollectionDatatypeItem) => "InstrumentationResults",
                    nameof(IAnalysisDatatypeItem) => "AnalysisResults",
                    _ => throw new ArgumentException(
                        $"{interfaceName} is not a valid Datatype Item interface name")
                };

            parameters[0] = paramAlertId;
            parameters[1] = await CreateParameterAsync("TableName", tableName, ct);
            parameters[2] = await CreateParameterAsync("ResultsRowId", rowId, DbType.Int64, ct);

            try
            {
                // A store failure is logged and rethrown wrapped in DtpException, which ends the
                // loop at that row.
                rowsAffected += await _dataStore.CreateRecordByReferenceAsync(AlertIdsReference(), parameters, ct);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to create a record for row id {rowId} in {AlertIdsReference()}")
                    .Debug(e);
                throw new DtpException(e);
            }
        }

        return rowsAffected;
    }

    #endregion

    #region - Custom Alert DataManager Events and Methods -

    /// <summary>
    /// Logs the request as indented JSON before creating the record, so the full payload shows up
    /// in trace output.
    /// </summary>
    public async Task SaveCustomAlertRequestAsync(CustomAlertRequestData request, CancellationToken cancellationToken)
    {
        using var cts = base.LinkToken(cancellationToken);
        var ct = cts.Token;
        await _notificationSupport.WaitForStartAsync(ct);

        _log.Trace($"SaveCustomAlertRequestAsync: Saving custom alert request {request.RequestId} from client {request.ClientAppId}...");
        _log.Trace("SaveCustomAlertRequestAsync: Request received: " + JsonConvert.SerializeObject(request, Formatting.Indented));

        await CreateCustomAlertRequestAsync(request, ct);
    }

    #endregion
}
