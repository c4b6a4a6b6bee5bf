// Stand-in for the Torritix TechHub analytics datatype definitions, not the real ones: each names its datatype.
using Torritix.TechHub.Sdk.Metadata.Datatypes;

namespace Torritix.TechHub.AnalyticsDatatypes;

/// <summary>The AmdGraphicsAnalysis datatype.</summary>
public sealed class AmdGraphicsAnalysis : DatatypeDefinition;

/// <summary>The ApplicationCrashAlert datatype.</summary>
public sealed class ApplicationCrashAlert : DatatypeDefinition;

/// <summary>The ApplicationHangAlert datatype.</summary>
public sealed class ApplicationHangAlert : DatatypeDefinition;

/// <summary>The BatteryAnalysis datatype.</summary>
public sealed class BatteryAnalysis : DatatypeDefinition;

/// <summary>The BatteryLargeDropCapacityAlert datatype.</summary>
public sealed class BatteryLargeDropCapacityAlert : DatatypeDefinition;

/// <summary>The BatteryLowRemainingCapacityAlert datatype.</summary>
public sealed class BatteryLowRemainingCapacityAlert : DatatypeDefinition;

/// <summary>The BatteryModuleChangeAlert datatype.</summary>
public sealed class BatteryModuleChangeAlert : DatatypeDefinition;

/// <summary>The BatteryPermanentFailureAlert datatype.</summary>
public sealed class BatteryPermanentFailureAlert : DatatypeDefinition;

/// <summary>The BatterySerialNumberChangeAlert datatype.</summary>
public sealed class BatterySerialNumberChangeAlert : DatatypeDefinition;

/// <summary>The BatterySessionAnalysis datatype.</summary>
public sealed class BatterySessionAnalysis : DatatypeDefinition;

/// <summary>The BatterySoftFailureAlert datatype.</summary>
public sealed class BatterySoftFailureAlert : DatatypeDefinition;

/// <summary>The BiosIqGenericAnalysis datatype.</summary>
public sealed class BiosIqGenericAnalysis : DatatypeDefinition;

/// <summary>The BiosLedBiosLogAlert datatype.</summary>
public sealed class BiosLedBiosLogAlert : DatatypeDefinition;

/// <summary>The BiosVersionChangeAlert datatype.</summary>
public sealed class BiosVersionChangeAlert : DatatypeDefinition;

/// <summary>The BluetoothMacChangeAlert datatype.</summary>
public sealed class BluetoothMacChangeAlert : DatatypeDefinition;

/// <summary>The BrightnessAnalysis datatype.</summary>
public sealed class BrightnessAnalysis : DatatypeDefinition;

/// <summary>The BsodAlert datatype.</summary>
public sealed class BsodAlert : DatatypeDefinition;

/// <summary>The CableStatusChangeAlert datatype.</summary>
public sealed class CableStatusChangeAlert : DatatypeDefinition;

/// <summary>The CpuAnalysis datatype.</summary>
public sealed class CpuAnalysis : DatatypeDefinition;

/// <summary>The CpuHighActivityAlert datatype.</summary>
public sealed class CpuHighActivityAlert : DatatypeDefinition;

/// <summary>The CpuHighTemperatureAlert datatype.</summary>
public sealed class CpuHighTemperatureAlert : DatatypeDefinition;

/// <summary>The DesktopFanFailureAlert datatype.</summary>
public sealed class DesktopFanFailureAlert : DatatypeDefinition;

/// <summary>The EpsaScanFailureAlert datatype.</summary>
public sealed class EpsaScanFailureAlert : DatatypeDefinition;

/// <summary>The FanAnalysis datatype.</summary>
public sealed class FanAnalysis : DatatypeDefinition;

/// <summary>The FreefallEventAlert datatype.</summary>
public sealed class FreefallEventAlert : DatatypeDefinition;

/// <summary>The FreefallIncidentAlert datatype.</summary>
public sealed class FreefallIncidentAlert : DatatypeDefinition;

/// <summary>The HighForcedShutDownAlert datatype.</summary>
public sealed class HighForcedShutDownAlert : DatatypeDefinition;

/// <summary>The HighSmiDurationAlert datatype.</summary>
public sealed class HighSmiDurationAlert : DatatypeDefinition;

/// <summary>The LanMacChangeAlert datatype.</summary>
public sealed class LanMacChangeAlert : DatatypeDefinition;

/// <summary>The LidStateAnalysis datatype.</summary>
public sealed class LidStateAnalysis : DatatypeDefinition;

/// <summary>The LogicalDriveAnalysis datatype.</summary>
public sealed class LogicalDriveAnalysis : DatatypeDefinition;

/// <summary>The MemoryAnalysis datatype.</summary>
public sealed class MemoryAnalysis : DatatypeDefinition;

/// <summary>The MemoryDimmChangeAlert datatype.</summary>
public sealed class MemoryDimmChangeAlert : DatatypeDefinition;

/// <summary>The MemorySizeChangeAlert datatype.</summary>
public sealed class MemorySizeChangeAlert : DatatypeDefinition;

/// <summary>The MonitorAnalysis datatype.</summary>
public sealed class MonitorAnalysis : DatatypeDefinition;

/// <summary>The MotherboardChangeAlert datatype.</summary>
public sealed class MotherboardChangeAlert : DatatypeDefinition;

/// <summary>The NvidiaGraphicsAnalysis datatype.</summary>
public sealed class NvidiaGraphicsAnalysis : DatatypeDefinition;

/// <summary>The OperatingSystemChangeAlert datatype.</summary>
public sealed class OperatingSystemChangeAlert : DatatypeDefinition;

/// <summary>The OperatingSystemUptimeAnalysis datatype.</summary>
public sealed class OperatingSystemUptimeAnalysis : DatatypeDefinition;

/// <summary>The OsSystemPerfAnalysis datatype.</summary>
public sealed class OsSystemPerfAnalysis : DatatypeDefinition;

/// <summary>The PagingHighActivityAlert datatype.</summary>
public sealed class PagingHighActivityAlert : DatatypeDefinition;

/// <summary>The PhysicalDiskAnalysis datatype.</summary>
public sealed class PhysicalDiskAnalysis : DatatypeDefinition;

/// <summary>The SmartAnalysis datatype.</summary>
public sealed class SmartAnalysis : DatatypeDefinition;

/// <summary>The SmiDurationAnalysis datatype.</summary>
public sealed class SmiDurationAnalysis : DatatypeDefinition;

/// <summary>The StorageDiskChangeDetectAlert datatype.</summary>
public sealed class StorageDiskChangeDetectAlert : DatatypeDefinition;

/// <summary>The StorageHighProgramEraseCycleCountAlert datatype.</summary>
public sealed class StorageHighProgramEraseCycleCountAlert : DatatypeDefinition;

/// <summary>The StorageHighReadActivityAlert datatype.</summary>
public sealed class StorageHighReadActivityAlert : DatatypeDefinition;

/// <summary>The StorageHighReservedBlockCountsAlert datatype.</summary>
public sealed class StorageHighReservedBlockCountsAlert : DatatypeDefinition;

/// <summary>The StorageHighTemperatureAlert datatype.</summary>
public sealed class StorageHighTemperatureAlert : DatatypeDefinition;

/// <summary>The StorageHighWearLevelingCountAlert datatype.</summary>
public sealed class StorageHighWearLevelingCountAlert : DatatypeDefinition;

/// <summary>The StorageHighWriteActivityAlert datatype.</summary>
public sealed class StorageHighWriteActivityAlert : DatatypeDefinition;

/// <summary>The StorageIncreasedFreeFallAlert datatype.</summary>
public sealed class StorageIncreasedFreeFallAlert : DatatypeDefinition;

/// <summary>The StorageRawReadErrorRateCrossThresholdAlert datatype.</summary>
public sealed class StorageRawReadErrorRateCrossThresholdAlert : DatatypeDefinition;

/// <summary>The StorageReallocatedSectorCountCrossThresholdAlert datatype.</summary>
public sealed class StorageReallocatedSectorCountCrossThresholdAlert : DatatypeDefinition;

/// <summary>The StorageReallocatedSectorCountIncreasedAlert datatype.</summary>
public sealed class StorageReallocatedSectorCountIncreasedAlert : DatatypeDefinition;

/// <summary>The StorageReallocatedSectorCountTooHighAlert datatype.</summary>
public sealed class StorageReallocatedSectorCountTooHighAlert : DatatypeDefinition;

/// <summary>The StorageSpinUpTimeCrossThresholdAlert datatype.</summary>
public sealed class StorageSpinUpTimeCrossThresholdAlert : DatatypeDefinition;

/// <summary>The SuspendAndShutdownAnalysis datatype.</summary>
public sealed class SuspendAndShutdownAnalysis : DatatypeDefinition;

/// <summary>The SystemModelChangeAlert datatype.</summary>
public sealed class SystemModelChangeAlert : DatatypeDefinition;

/// <summary>The ThermalAnalysis datatype.</summary>
public sealed class ThermalAnalysis : DatatypeDefinition;

/// <summary>The ThermalTripAlert datatype.</summary>
public sealed class ThermalTripAlert : DatatypeDefinition;

/// <summary>The WERBsodAlert datatype.</summary>
public sealed class WERBsodAlert : DatatypeDefinition;

/// <summary>The WiFiConnectAnalysis datatype.</summary>
public sealed class WiFiConnectAnalysis : DatatypeDefinition;

/// <summary>The WirelessSecurityAnalysis datatype.</summary>
public sealed class WirelessSecurityAnalysis : DatatypeDefinition;

/// <summary>The WlanMacChangeAlert datatype.</summary>
public sealed class WlanMacChangeAlert : DatatypeDefinition;

/// <summary>The WwanDeviceChangeAlert datatype.</summary>
public sealed class WwanDeviceChangeAlert : DatatypeDefinition;
