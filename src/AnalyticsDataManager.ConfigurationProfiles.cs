/*
 * Answers profile state queries once startup has finished, builds the fixed set of datatype ids
 * used for DDVLite, forwards base plugin initialization changes, and filters analysis items for
 * pairing with an item id. A profile state request first obtains a linked token, then waits on the
 * notification support's start signal, and only then asks the configuration profiles component.
 * The same token governs both steps, so cancelling it ends the wait as well as the lookup. The
 * DDVLite list is built anew on each call: every entry creates a metadata provider instance and
 * reads its datatype id from it.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.Sdk.Common.Exceptions;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Metadata;
using Microsoft.Extensions.Logging;
using SdkConstants = Torritix.TechHub.Sdk.Common.Constants;
using Torritix.TechHub.Sdk.Common.Configurations;

namespace Torritix.TechHub.Analytics.DataManager
{
    /// <summary>
    /// Implements the analytics data manager plugin
    /// </summary>
    public sealed partial class AnalyticsDataManager : BaseDataManager, IDataManager
    {
        /// <summary>
        /// Gets the profile configuration state
        /// </summary>
        /// <param name="profileId">id of the profile</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <returns>ProfileState</returns>
        public async Task<ProfileState?> GetProfileStateAsync(ProfileId profileId, CancellationToken cancellationToken)
        {
            // The using declaration keeps the linked source alive until the awaited lookup below
            // has finished, and then disposes it when the method returns.
            using var linkedTokenSource = LinkToken(cancellationToken);
            
            // Requests that arrive during startup are held here. The profile component is queried
            // only after the start signal, which keeps it from being reached before it is ready.
            await _notificationSupport.WaitForStartAsync(linkedTokenSource.Token);

            // The null-forgiving operator relies on startup having set _configurationProfiles. The
            // nullable result comes straight from the component, so a null answer reaches the
            // caller as it is.
            return await _configurationProfiles!.GetProfileStateAsync(profileId, linkedTokenSource.Token);
        }

        /// <summary>
        /// Get the datatype id of the generic type T
        /// </summary>
        /// <typeparam name="T">Generic type of the datatype metadata</typeparam>
        /// <returns>DatatypeId for that type</returns>
        static DatatypeId GetDatatypeId<T>()
            where T : IMetadataProvider<IDatatypeMetadata>, new()
        {
            // The new() constraint on T is what allows the provider to be constructed here.
            // Because a fresh instance is built on every call, each entry in the DDVLite list pays
            // for one construction.
            var metadataProvider = new T();
            // The id is taken from the provider's Metadata. The null-forgiving operator only
            // silences the compiler and performs no runtime check, so whatever value the metadata
            // holds is returned as is.
            return metadataProvider.Metadata.DatatypeId!;
        }

        /// <summary>
        /// Get the datatype Ids for DDVLite
        /// </summary>
        /// <returns>Collection of DatatypeIds</returns>
        static IEnumerable<DatatypeId> GetDdvLiteDatatypeIds() =>
        
        [
            GetDatatypeId<AmdGraphicsAnalysis>(),
            GetDatatypeId<ApplicationCrashAlert>(),
            GetDatatypeId<ApplicationHangAlert>(),
            GetDatatypeId<BatteryAnalysis>(),
            GetDatatypeId<BatteryLargeDropCapacityAlert>(),
            GetDatatypeId<BatteryLowRemainingCapacityAlert>(),
            GetDatatypeId<BatteryModuleChangeAlert>(),
            GetDatatypeId<BatteryPermanentFailureAlert>(),
            GetDatatypeId<BatterySerialNumberChangeAlert>(),
            GetDatatypeId<BatterySessionAnalysis>(),
            GetDatatypeId<BatterySoftFailureAlert>(),
            GetDatatypeId<BiosIqGenericAnalysis>(),
            GetDatatypeId<BiosLedBiosLogAlert>(),
            GetDatatypeId<BiosVersionChangeAlert>(),
            GetDatatypeId<BluetoothMacChangeAlert>(),
            GetDatatypeId<BrightnessAnalysis>(),
            GetDatatypeId<BsodAlert>(),
            GetDatatypeId<CableStatusChangeAlert>(),
            GetDatatypeId<CpuAnalysis>(),
            GetDatatypeId<CpuHighActivityAlert>(),
            GetDatatypeId<CpuHighTemperatureAlert>(),
            GetDatatypeId<DesktopFanFailureAlert>(),
            GetDatatypeId<EpsaScanFailureAlert>(),
            GetDatatypeId<FanAnalysis>(),
            GetDatatypeId<FreefallEventAlert>(),
            GetDatatypeId<FreefallIncidentAlert>(),
            GetDatatypeId<HighForcedShutDownAlert>(),
            GetDatatypeId<HighSmiDurationAlert>(),
            GetDatatypeId<LanMacChangeAlert>(),
            GetDatatypeId<LidStateAnalysis>(),
            GetDatatypeId<LogicalDriveAnalysis>(),
            GetDatatypeId<MemoryAnalysis>(),
            GetDatatypeId<MemoryDimmChangeAlert>(),
            GetDatatypeId<MemorySizeChangeAlert>(),
            GetDatatypeId<MonitorAnalysis>(),
            GetDatatypeId<MotherboardChangeAlert>(),
            GetDatatypeId<NvidiaGraphicsAnalysis>(),
            GetDatatypeId<OperatingSystemChangeAlert>(),
            GetDatatypeId<OperatingSystemUptimeAnalysis>(),
            GetDatatypeId<OsSystemPerfAnalysis>(),
            GetDatatypeId<PagingHighActivityAlert>(),
            GetDatatypeId<PhysicalDiskAnalysis>(),
            GetDatatypeId<SmartAnalysis>(),
            GetDatatypeId<SmiDurationAnalysis>(),
            GetDatatypeId<StorageDiskChangeDetectAlert>(),
            GetDatatypeId<StorageHighProgramEraseCycleCountAlert>(),
            GetDatatypeId<StorageHighReadActivityAlert>(),
            GetDatatypeId<StorageHighReservedBlockCountsAlert>(),
            GetDatatypeId<StorageHighTemperatureAlert>(),
            GetDatatypeId<StorageHighWearLevelingCountAlert>(),
            GetDatatypeId<StorageHighWriteActivityAlert>(),
            GetDatatypeId<StorageIncreasedFreeFallAlert>(),
            GetDatatypeId<StorageRawReadErrorRateCrossThresholdAlert>(),
            GetDatatypeId<StorageReallocatedSectorCountCrossThresholdAlert>(),
            GetDatatypeId<StorageReallocatedSectorCountIncreasedAlert>(),
            GetDatatypeId<StorageReallocatedSectorCountTooHighAlert>(),
            GetDatatypeId<StorageSpinUpTimeCrossThresholdAlert>(),
            GetDatatypeId<SuspendAndShutdownAnalysis>(),
            GetDatatypeId<SystemModelChangeAlert>(),
            GetDatatypeId<ThermalAnalysis>(),
            GetDatatypeId<ThermalTripAlert>(),
            GetDatatypeId<WERBsodAlert>(),
            GetDatatypeId<WiFiConnectAnalysis>(),
            GetDatatypeId<WirelessSecurityAnalysis>(),
            GetDatatypeId<WlanMacChangeAlert>(),
            GetDatatypeId<WwanDeviceChangeAlert>()
        ];

        /// <summary>
        /// Handles a change of the base plugin's initialization state
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">initialization state event data</param>
        void OnInitializationStateNotification(object? sender, InitializationStateEventArgs e)
        {
            // Only e.CurrentState is forwarded to OnBaseInitialized. The sender and any other
            // event data are not used.
            OnBaseInitialized(e.CurrentState);
        }

        /// <summary>
        /// Pairs an item id with the non-metric analysis items of the given collection.
        /// </summary>
        /// <param name="itemId">id of the item</param>
        /// <param name="items">collection of analysis items with their app ids</param>
        /// <returns>The item id together with the non-metric analysis items</returns>
        internal static (ItemId itemId, IEnumerable<IDatatypeItem> items) MakeUniqueAnalysisItems(ItemId itemId, IEnumerable<ItemAndAppIds<IAnalysisDatatypeItem>> items)
        {
            // The app ids are dropped and only each wrapped item is kept. Items whose AnalysisType
            // is Metric are excluded, and the rest are upcast to IDatatypeItem. For example, given
            // three items where one is Metric, the sequence yields the other two in their original
            // order. The query is deferred, so the source is filtered again each time the returned
            // sequence is enumerated.
            return (itemId, items.Select(x => x.Item).Where(x => x.AnalysisType != AnalysisType.Metric).Cast<IDatatypeItem>());
        }
    }
}
