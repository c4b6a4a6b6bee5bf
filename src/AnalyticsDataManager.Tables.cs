/*
 * Defines the tables the analytics data manager keeps in its data store and reads datatype state,
 * daily alert results and configuration profiles back from them. CreateAnalyticsTablesAsync opens
 * or creates each table and stores its reference in a field. The private accessor methods hand
 * those references to the read code and throw NullReferenceException while a field is still null,
 * so table creation has to run before any read. Most public methods link the caller's token, wait
 * on _notificationSupport until start and then query _dataStore or delegate to the
 * _configurationProfiles helper. Alert rows are turned into AlertDatatypeItem objects together
 * with the client app ids that requested them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.Datatypes.Utilities;
using Torritix.TechHub.Analytics.DataManager.Entity;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.Client.Framework.Common.Configurations;
using Torritix.TechHub.Analytics.DataManager.Model;
using Torritix.TechHub.Common.Configurations;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.DataManager.Interfaces.Models;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.DataStoreSupport;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.FrameworkPluginInterfaces.Preferences;

namespace Torritix.TechHub.Analytics.DataManager
{
    /// <summary>
    /// Plugin class to access Analytics data
    /// </summary>
    public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager, IRegistrationSupport, IStreamingSupport, IInitializationNotificationSupport, IDataManagement, IDatatypeStatePersistence, IConfigurationProfilePersistence, IAgentPlugin, IFrameworkPlugin
    {
        /// <summary>
        /// Load datatype state
        /// </summary>
        public new async Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken)
        {
            // The linked token source is disposed when the method returns, by the using
            // declaration.
            using var linkedTokenSource = LinkToken(cancellationToken);
            // No datastore access happens until the notification support reports that start has
            // happened; cancelling the linked token ends the wait.
            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

            _log.Trace($@"{nameof(LoadDatatypeStateAsync)}: Restoring datatype {datatypeId} state ...");

            // Each parameter is paired with the comparison operator that
            // ReadRecordByReferenceAsync applies to its column; here it is a single equality
            // filter on the datatype id.
            var datatypeIdParam = await CreateParameterAsync(AnalyticsDataFields.DatatypeId, datatypeId, cancellationToken);
            var parameters = new[]
            {
                (datatypeIdParam, "="),
            };
            // Datatypes() throws NullReferenceException if CreateAnalyticsTablesAsync has not yet
            // set _datatypes. The returned dataset is disposed on return.
            using var ds = await _dataStore.ReadRecordByReferenceAsync(Datatypes(), parameters, null, linkedTokenSource.Token);
            var table = ds.Tables[0];
            // A null table, null Rows, zero rows or a null first row all return the DatatypeState
            // whose numeric value is 0, which the caller treats as a datatype that is not
            // registered yet.
            if ((table?.Rows?.Count ?? 0) == 0 || table!.Rows[0] == null)
            {
                // We haven't yet registered this datatype or we need to register.
                return 0;
            }

            // DatatypeId is the primary key of the AnalyticsDatatypes table, so at most one row
            // can match. The stored int is cast straight to DatatypeState, and C# does not check
            // that the value has a named member.
            var state = (DatatypeState)table.Rows[0].GetIntegerField(AnalyticsDataFields.State);
            _log.Trace($@"Datatype: {datatypeId}: State: {state}");

            return state;
        }

        /// <summary>
        /// _configurationProfiles is set by CreateAnalyticsTablesAsync; the null-forgiving operator
        /// means a call before that throws NullReferenceException.
        /// </summary>
        private async Task AddConfigurationProfilesAsync(List<ConfigurationProfile> configProfiles, CancellationToken ct)
        {
            await _configurationProfiles!.AddConfigurationProfilesAsync(configProfiles, ct);
        }

        /// <summary>
        /// Update the Alerts in the database with the provided Client App Id for each item.
        /// </summary>
        /// <param name="items">Collection of IAlertDatatypeItem and Requesting Client App Id.</param>
        /// <param name="ct">Awaitable cancellation token.</param>
        /// <returns>Awaitable Task.</returns>
        public async Task UpdateAlertsWithClientAppIdAsync(IEnumerable<ItemAndAppIds<IAlertDatatypeItem>> items, CancellationToken ct)
        {
            try
            {
                // Entrance and Exit are logged in try/finally, so the exit line is written even
                // when an update throws.
                _log.Entrance();
                // Items are updated one at a time, each awaited before the next. A failure stops
                // the remaining items. When SummarizedClientAppId has a value, only that single id
                // is stored for the item; otherwise every id in ClientAppIds is stored against the
                // item's PersistedId.
                foreach (var itemAppIds in items)
                {
                    // Update the client app id using the primary key of the results table row.
                    // If you don't have a summarized client app id, then update with all the client app ids for this item.
                    await AddAlertRequestingAppIdAsync(itemAppIds.Item.PersistedId, itemAppIds.SummarizedClientAppId == null ? itemAppIds.ClientAppIds : [(Guid)itemAppIds.SummarizedClientAppId], ct);
                }
            }
            finally
            {
                _log.Exit();
            }
        }

        /// <summary>
        /// Load the daily Alert results for the provided datatype.
        /// </summary>
        /// <param name="datatypeId">Datatype Id</param>
        /// <param name="fromTime">Start of the requested period.</param>
        /// <param name="toTime">End of the requested period.</param>
        /// <param name="ct">Awaitable cancellation token.</param>
        /// <returns>Collection of IAlertDatatypeItem and associated Requesting Client App Ids.</returns>
        public async IAsyncEnumerable<ValueTuple<IAlertDatatypeItem, string>> LoadDailyAlertDataAsync(DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
        {
            // The iterator body runs only once the caller starts enumerating, so this token source
            // and the start wait happen on the first MoveNextAsync, not at the call.
            using var linkedTokenSource = LinkToken(ct);
            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

            var datatypeIdParam = await CreateParameterAsync(AnalyticsDataFields.DatatypeId, datatypeId, linkedTokenSource.Token);
            // DateTimeOffset.Date drops the time of day and the offset, so a fromTime of 14:30 on
            // a given day becomes midnight of that calendar day. toTime is passed unchanged.
            var fromTimeParam = await CreateParameterAsync(AnalyticsDataFields.FromTime, fromTime.Date, linkedTokenSource.Token);
            var toTimeParam = await CreateParameterAsync(AnalyticsDataFields.ToTime, toTime, linkedTokenSource.Token);

            _log.Trace($@"{nameof(LoadDailyAlertDataAsync)}: DatatypeId: {datatypeId}, FromTime: {fromTimeParam}");

            // A row matches when its datatype is equal, its FromTime is at or after that midnight
            // and its ToTime is at or before toTime, so only alerts whose whole window lies inside
            // the range are returned. For a request from 14:30 on day D to 09:00 on day D+1, an
            // alert spanning 08:00 to 10:00 on day D is returned, and one ending at 10:00 on D+1
            // is not.
            var parameters = new[]
            {
                (datatypeIdParam, "="),
                (fromTimeParam, ">="),
                (toTimeParam, "<=")
            };

            // AlertResults() throws if the alert table has not been created. The dataset stays
            // alive until enumeration finishes or the enumerator is disposed, because the using
            // declaration covers the rest of the iterator.
            using var ds = await _dataStore.ReadRecordByReferenceAsync(AlertResults(), parameters, null, linkedTokenSource.Token);
            var table = ds.Tables[0];
            // table! assumes that the first table is present; an empty result ends the sequence
            // without yielding anything.
            if (table!.Rows.Count == 0)
            {
                // There's nothing to return back!
                _log.Trace($"No results for DatatypeId {datatypeId}");
                yield break;
            }

            // Rows are converted and yielded lazily, one at a time. Each row costs one more query,
            // keyed by that row's Id column, to fetch the app ids that requested it.
            foreach (DataRow alertRow in table.Rows)
            {
                var alertDatatypeItem = await GetDataTypeItemFromRowAsync(alertRow, linkedTokenSource.Token);

                var requestingAppIds = await LoadAlertRequestingAppIdsAsync(alertRow.GetIntegerField(AnalyticsDataFields.Id), linkedTokenSource.Token);

                // The tuple pairs the item with the string returned for its requesting app ids.
                yield return new(alertDatatypeItem, requestingAppIds);
            }
            // Reached only when the consumer enumerates to the end; breaking out early skips this
            // trace.
            _log.Trace("Finishing LoadDailyAlertdataAsync.");
        }

        /// <summary>
        /// Maps one AlertResults row to an AlertDatatypeItem. The mandatory getters are used for
        /// columns that the alert table declares NotNull, and CollectionDetails, which is nullable,
        /// is read by hand.
        /// </summary>
        private async Task<AlertDatatypeItem> CreateAlertDatatypeItemAsync(DataRow row, CancellationToken ct)
        {
            var datatypeId = new DatatypeId(row.GetMandatoryGuidField(AnalyticsDataFields.DatatypeId));
            // ItemIdFromString turns a null, blank or whitespace-only ItemId into ItemId.All.
            var itemId = ItemIdFromString(row.GetStringField(AnalyticsDataFields.ItemId)!);

            // The input data carries the alert type, plus a Supporting parameter that holds the
            // stored Parameters text with a numeric value of 0L.
            var inputData = new IAlertParameter[]
            {
                new AlertParameter(AlertParameter.ParameterTypes.Alert, (AlertTypes)row.GetMandatoryIntegerField(AnalyticsDataFields.AlertType)),
                new AlertParameter(AlertParameter.ParameterTypes.Supporting, 0L, await row.GetMandatoryStringFieldAsync(AnalyticsDataFields.Parameters, ct))
            };

            var fromTime = row.GetMandatoryDateTimeOffsetField(AnalyticsDataFields.FromTime);
            var toTime = row.GetMandatoryDateTimeOffsetField(AnalyticsDataFields.ToTime);

            // The result parameters hold only the alert type, tagged as Info.
            var parameters = new IAlertParameter[]
            {
                new AlertParameter(AlertParameter.ParameterTypes.Info, (AlertTypes)row.GetMandatoryIntegerField(AnalyticsDataFields.AlertType))
            };

            // CollectionDetails stays null when the column is null or DBNull.
            double? collectionDetails = null;
            var value = row[AnalyticsDataFields.CollectionDetails];
            if (value != null && !Convert.IsDBNull(value))
            {
                // Parsing uses the invariant culture with NumberStyles.Float, so bad text gives
                // null instead of an exception. For example, "0.75" gives 0.75 and "1e3" gives
                // 1000, while "0,75" and "n/a" give null.
                collectionDetails = double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            }

            // AlertScore and InputQuality come from the row, and the slot after the parameters is
            // passed as null.
            var alertResult = new AlertResult((Guid)row.GetMandatoryGuidField(AnalyticsDataFields.AlertId), row.GetMandatoryDateTimeOffsetField(AnalyticsDataFields.Timestamp),
                row.GetMandatoryTimeSpanField(AnalyticsDataFields.TimeZoneOffset), row.GetMandatoryDoubleField(AnalyticsDataFields.InputQuality),
                row.GetMandatoryDoubleField(AnalyticsDataFields.AlertScore), parameters, null, collectionDetails);

            // The row's Id becomes the item's persisted id, which UpdateAlertsWithClientAppIdAsync
            // later uses to link client app ids.
            return new AlertDatatypeItem(row.GetMandatoryInt64Field(AnalyticsDataFields.Id),
                datatypeId, itemId, await row.GetMandatoryStringFieldAsync(AnalyticsDataFields.Value, ct),
                fromTime, toTime, inputData, alertResult);
        }


        /// <summary>
        /// Each table is opened, or created if it does not exist, and its reference is stored in a
        /// field that the accessor methods read. The awaits run in sequence, and an exception part
        /// way through leaves the later fields unset.
        /// </summary>
        private async Task CreateAnalyticsTablesAsync(CancellationToken cancellationToken = default)
        {
            // AnalysisResults
            var resultsColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.Id, typeof(long), ColumnConstraint.PrimaryKey),
                    new(AnalyticsDataFields.DatatypeId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ItemId, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Value, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.FromTime, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ToTime, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Timestamp, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.TimeZoneOffset, typeof(TimeSpan), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AnalysisId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AnalysisType, typeof(int), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AnalysisScore, typeof(double), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.InputQuality, typeof(double), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.CollectionDetails, typeof(string), ColumnConstraint.Null),
                    new(AnalyticsDataFields.PluginId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.PluginVersion, typeof(string), ColumnConstraint.NotNull)
                };

            // Analysis results, with an auto primary key Id and a nullable CollectionDetails; the
            // version passed here, and what it means for an existing table, is handled by the data
            // store.
            _analysisResults = await _dataStore.CreateTableReferenceAsync(AnalyticsDataFields.AnalysisResultsName, new VersionInfo(0, 0, 0, 9), resultsColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // The alert table repeats the shared identity, time and plugin columns of the analysis
            // table and adds the alert id, type, parameters, score and a nullable AnalysisDetails.
            var alertColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.Id, typeof(long), ColumnConstraint.PrimaryKey),
                    new(AnalyticsDataFields.DatatypeId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ItemId, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Value, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Timestamp, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.TimeZoneOffset, typeof(TimeSpan), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AlertId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AlertType, typeof(int), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Parameters, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.FromTime, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ToTime, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AlertScore, typeof(double), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.InputQuality, typeof(double), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.CollectionDetails, typeof(string), ColumnConstraint.Null),
                    new(AnalyticsDataFields.AnalysisDetails, typeof(string), ColumnConstraint.Null),
                    new(AnalyticsDataFields.PluginId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.PluginVersion, typeof(string), ColumnConstraint.NotNull)
                };

            _alertResults = await _dataStore.CreateTableReferenceAsync(AnalyticsDataFields.AlertResultsName, new VersionInfo(0, 0, 0, 6), alertColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // Link table with no primary key: each row ties one client app id to one analysis
            // result row id.
            var appIdColumns = new ColumnInfo[]
            {
                new(AnalyticsDataFields.ClientAppId, typeof(Guid), ColumnConstraint.NotNull),
                new(AnalyticsDataFields.AnalysisResultsRowId, typeof(long), ColumnConstraint.NotNull)
            };

            _analysisRequestingAppIds = await _dataStore.CreateTableReferenceAsync("AnalysisRequestingAppIds", new VersionInfo(0, 0, 0, 1), appIdColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // The parameters carry no values and only name the index columns. CreateIfUnique is
            // passed so that one (client app, row) pair is not stored twice.
            var clientAppIdParam = await CreateParameterAsync(AnalyticsDataFields.ClientAppId, null, DbType.AnsiString, cancellationToken);
            var rowIdParam = await CreateParameterAsync(AnalyticsDataFields.AnalysisResultsRowId, null, DbType.AnsiString, cancellationToken);
            var parameters = new[] { clientAppIdParam, rowIdParam };
            await _dataStore.AddIndexByReferenceAsync(_analysisRequestingAppIds, parameters, UniqueIndexBehavior.CreateIfUnique, cancellationToken);

            // The same two-column link layout, this time for alert result rows.
            var alertAppIdColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.ClientAppId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.AlertResultsRowId, typeof(long), ColumnConstraint.NotNull)
                };

            _alertRequestingAppIds = await _dataStore.CreateTableReferenceAsync("AlertRequestingAppIds", new VersionInfo(0, 0, 0, 1), alertAppIdColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // The parameter variables are reused for the alert link table's index on ClientAppId
            // and AlertResultsRowId.
            clientAppIdParam = await CreateParameterAsync(AnalyticsDataFields.ClientAppId, null, DbType.AnsiString, cancellationToken);
            rowIdParam = await CreateParameterAsync(AnalyticsDataFields.AlertResultsRowId, null, DbType.AnsiString, cancellationToken);
            parameters = new[] { clientAppIdParam, rowIdParam };
            await _dataStore.AddIndexByReferenceAsync(_alertRequestingAppIds, parameters, UniqueIndexBehavior.CreateIfUnique, cancellationToken);

            // Maps an analysis id to a row id in instrumentation results.
            var analysisReferenceColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.AnalysisId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.InstrumentationResultsRowId, typeof(long), ColumnConstraint.NotNull)
                };

            _analysisIdsReference = await _dataStore.CreateTableReferenceAsync(AnalyticsDataFields.AnalysisIdsReferenceName, new VersionInfo(0, 0, 0, 4), analysisReferenceColumns, CreationDisposition.CreateIfNotExists, cancellationToken);


            // Alongside the row id, the alert reference stores a TableName, so an alert id can
            // point to a row in any of several tables.
            var alertReferenceColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.AlertId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.TableName, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ResultsRowId, typeof(long), ColumnConstraint.NotNull)
                };

            _alertIdsReference = await _dataStore.CreateTableReferenceAsync(AnalyticsDataFields.AlertIdsReferenceName, new VersionInfo(0, 0, 0, 2), alertReferenceColumns, CreationDisposition.CreateIfNotExists, cancellationToken);


            // Datatypes
            var datatypesColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.DatatypeId, typeof(Guid), ColumnConstraint.PrimaryKey),
                    new(AnalyticsDataFields.Name, typeof(string), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Version, typeof(Version), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.State, typeof(int), ColumnConstraint.NotNull)
                };

            // One row per datatype, keyed by DatatypeId. Its State column is what
            // LoadDatatypeStateAsync reads back.
            _datatypes = await _dataStore.CreateTableReferenceAsync("AnalyticsDatatypes", new VersionInfo(0, 0, 0, 1), datatypesColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // Create the appropriate ConfigurationProfile tables
            _configurationProfiles = await ConfigurationProfileDataManagerHelper
                .CreateAsync(_dataStore!, _log, "Analytics", cancellationToken);

            // Custom alerts are keyed by RequestId. ItemId is nullable, and Received, Expires and
            // Duration are all required.
            var customAlertColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.RequestId, typeof(Guid), ColumnConstraint.PrimaryKey),
                    new(AnalyticsDataFields.ClientAppId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.DatatypeId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.ItemId, typeof(string), ColumnConstraint.Null),
                    new(AnalyticsDataFields.Received, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Expires, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Duration, typeof(TimeSpan), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Parameters, typeof(string), ColumnConstraint.NotNull)
                };

            _customAlerts = await _dataStore.CreateTableReferenceAsync("CustomAlerts", new VersionInfo(0, 0, 0, 1), customAlertColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // Stream alerts, as the log search reports them
            var streamAlertColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.Id, typeof(long), ColumnConstraint.PrimaryKey),
                    new(StorageFields.AlertId, typeof(Guid), ColumnConstraint.NotNull),
                    new(StorageFields.ClientAppId, typeof(Guid), ColumnConstraint.NotNull),
                    new(StorageFields.DatatypeId, typeof(Guid), ColumnConstraint.NotNull),
                    new(StorageFields.ItemId, typeof(string), ColumnConstraint.NotNull),
                    new(StorageFields.EventName, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.Parameters, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.Details, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.SourceReported, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(StorageFields.ReportedTime, typeof(DateTimeOffset), ColumnConstraint.NotNull),
                    new(StorageFields.Source, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.SourceResults, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.FailureProbability, typeof(int), ColumnConstraint.Null),
                    new(StorageFields.FailureDescription, typeof(string), ColumnConstraint.Null),
                    new(StorageFields.RemainingUsefulness, typeof(int), ColumnConstraint.Null),
                    new(StorageFields.RemainingUsefulnessDescription, typeof(string), ColumnConstraint.Null)
                };

            // Apart from the Id primary key, the stream alert columns take their names from
            // StorageFields, not AnalyticsDataFields.
            _streamAlerts = await _dataStore.CreateTableReferenceAsync("StreamAlerts", new VersionInfo(0, 0, 0, 1), streamAlertColumns, CreationDisposition.CreateIfNotExists, cancellationToken);

            // Analysis item events: an analysis item for a client, with its event content
            var analysisItemsEventColumns = new ColumnInfo[]
                {
                    new(AnalyticsDataFields.Id, typeof(long), ColumnConstraint.PrimaryKey),
                    new(AnalyticsDataFields.ClientAppId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.DatatypeId, typeof(Guid), ColumnConstraint.NotNull),
                    new(AnalyticsDataFields.Content, typeof(byte[]), ColumnConstraint.Null)
                }
                .Concat(resultsColumns.Skip(2))
                .ToArray();

            // The event table's columns are its own Id, ClientAppId, DatatypeId and Content,
            // followed by resultsColumns.Skip(2). Skipping 2 drops the results table's Id and
            // DatatypeId so they are not duplicated, which gives 4 + 13 = 17 columns.
            _analysisItemsEvent = await _dataStore.CreateTableReferenceAsync("AnalysisItemsEvent", new VersionInfo(0, 0, 0, 1), analysisItemsEventColumns, CreationDisposition.CreateIfNotExists, cancellationToken);
        }

        /// <summary>
        /// Each accessor returns the table reference set by CreateAnalyticsTablesAsync, or throws
        /// NullReferenceException naming the field while it is still null.
        /// </summary>
        private RegisteredObject AnalysisResults()
        {
            return _analysisResults ?? throw new NullReferenceException(nameof(_analysisResults));
        }

        private RegisteredObject AlertResults()
        {
            return _alertResults ?? throw new NullReferenceException(nameof(_alertResults));
        }

        private RegisteredObject AnalysisIdsReference()
        {
            return _analysisIdsReference ?? throw new NullReferenceException(nameof(_analysisIdsReference));
        }

        private RegisteredObject AlertIdsReference()
        {
            return _alertIdsReference ?? throw new NullReferenceException(nameof(_alertIdsReference));
        }

        private RegisteredObject AnalysisRequestingAppIds()
        {
            return _analysisRequestingAppIds ?? throw new NullReferenceException(nameof(_analysisRequestingAppIds));
        }

        private RegisteredObject AlertRequestingAppIds()
        {
            return _alertRequestingAppIds ?? throw new NullReferenceException(nameof(_alertRequestingAppIds));
        }

        private RegisteredObject Datatypes()
        {
            return _datatypes ?? throw new NullReferenceException(nameof(_datatypes));
        }

        private RegisteredObject CustomAlerts()
        {
            return _customAlerts ?? throw new NullReferenceException(nameof(_customAlerts));
        }

        /// <summary>
        /// Null passes through as null; any other string is Base64-decoded, and text that is not
        /// valid Base64 makes Convert.FromBase64String throw FormatException.
        /// </summary>
        private static byte[]? ParseByteArrayValue(string? s)
        {
            return s is null ? null : Convert.FromBase64String(s);
        }

        /// <summary>
        /// Null, blank or whitespace-only text maps to ItemId.All, and any other text such as "abc"
        /// becomes new ItemId("abc"). This is how the read path treats a stored ItemId with no
        /// content.
        /// </summary>
        private static ItemId ItemIdFromString(string itemId)
        {
            return string.IsNullOrWhiteSpace(itemId) ? ItemId.All : new ItemId(itemId);
        }

        /// <summary>
        /// Cleanup method required by base database class.
        /// </summary>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Task</returns>
        protected override async Task PeriodicCleanupAsync(CancellationToken ct)
        {
            // This cleanup only writes a trace line; awaiting the completed task satisfies the
            // async override without doing any other work.
            _log.Trace("PeriodicCleanupAsync from AnalyticsDataManager.");
            await Task.CompletedTask;
        }

        #region IInitializationNotificationSupport

        /// <summary>
        /// Event raised when the initialization state changes
        /// </summary>
        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        /// <summary>
        /// Gets the current initialization state
        /// </summary>
        /// <returns>A ValueTask that returns the initialization status</returns>
        public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
        {
            // Delegates to the shared notification support, which also gates the other public
            // methods through WaitForStartAsync.
            return await _notificationSupport.GetCurrentInitializationStateAsync();
        }

        #endregion

        /// <summary>
        /// Record the state of the configuration profile
        /// </summary>
        public async Task<bool> UpdateConfigurationProfileStateAsync(ProfileId configurationProfileId, ProfileState profileState, CancellationToken cancellationToken)
        {
            using var linkedTokenSource = LinkToken(cancellationToken);
            // Waits for start like the other readers, then returns the helper's bool result
            // unchanged.
            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

            return await _configurationProfiles!.UpdateConfigurationProfileStateAsync(
                configurationProfileId,
                profileState,
                linkedTokenSource.Token);
        }

        /// <summary>
        /// Load the Configuration Profiles from the Analytics Database
        /// </summary>
        public async Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken)
        {
            using var linkedTokenSource = LinkToken(cancellationToken);
            // Unlike the other public methods, this one does not wait for start. It checks
            // _baseInitialized and throws PluginNotReadyException straight away if base
            // initialization has not run.
            if (!_baseInitialized)
            {
                throw new PluginNotReadyException("Cannot load configuration profiles without the base class initialized");
            }

            // NOTE: Remember you cannot interact with the database until
            // BaseClass.InitializeAsync() has been called.
            return await _configurationProfiles!.LoadConfigurationProfilesAsync(linkedTokenSource.Token);
        }
    }
}
