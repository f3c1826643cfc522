using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using System.Collections.Generic;

namespace LensControlService.Devices.Device
{
    /// <summary>
    /// Every event passes the raising device, so one handler can serve many devices.
    /// </summary>
    public interface IAttachedDevice : IDevice
    {
        event Action<IAttachedDevice> Updated;
        event Action<IAttachedDevice> Activated;
        event Action<IAttachedDevice> Detached;
        /// <summary>
        /// Carries the new DFU status along with the device.
        /// </summary>
        event Action<IAttachedDevice, DeviceManagedDFUStatus> DeviceManagedDFUStatusChanged;
        /// <summary>
        /// Carries the changed setting along with the device.
        /// </summary>
        event Action<IAttachedDevice, Setting> SettingChanged;

        // Identifiers

        /// <summary>
        /// This is the "parent" device ID. Aka the ID it's known by if this was the one device ever connected.
        /// 
        /// We don't provide the Activated connection bus device id because it's known to change twice as the
        /// device is connected/disconnected to the host PC and we can't know what the end state is.
        /// 
        /// If we need further information on the devices enclosed in the towers we need to use other IDs we do.
        /// </summary>
        public string? IntermittentDeviceId { get; }

        /// <summary>
        /// Nullable, unlike UsbConnectionBusDeviceId, which is declared non-null.
        /// </summary>
        public string? PrimaryConnectionBusDeviceId { get; }
        public string UsbConnectionBusDeviceId { get; }

        // Display Names

        int Pid { get; } // Thunderbold PID
        int Vid { get; } // Thunderbold VID
        string ProductName { get; }
        public ProductImages ProductImages { get; }
        string SystemName { get; }
        string? DeviceConnectionTypeToHostPc { get; } // // Does the device use USB to connect to the host PC (or if not something like BladeRunner)
        string ManufacturerName { get; }
        string SerialNumber { get; }
        string TattooSerialNumber { get; }
        string BuildCode { get; }
        string VersionNumber { get; } // Useful in the GUI in title bars and such.
        string? BladeRunnerAddress { get; }

        /// <summary>
        /// Returns the device id of the parent device if this device is manged by another device.
        /// </summary>
        string? ParentDeviceId { get; }

        /// <summary>
        /// Gets the versions of the firmware for multi-comp devices.  Null otherwise
        /// </summary>
        FirmwareComponentsVersions FirmwareComponentsVersions { get; }
        /// <summary>
        /// Gets the version of the device for local localization. Null otherwise
        /// </summary>
        string FirmwareVersion { get; }
        bool IsAbleToBePrimaryForCallControl { get; }
        bool IsLanguageChangeForbidden { get; }

        DeviceState State { get; }
        bool IsMultiConnected { get; }

        MultiComponentState MultiComponentState { get; }

        // DFU Status
        DfuRunningState DfuRunningState { get; }

        public string? LensProductId { get; }

        public DeviceDfuProtocol DfuProtocol { get; }

        public string? Address { get; } // SC address

        // when on uSIP
        public string? MacAddress { get; } // SC DID

        public DeviceType DeviceType { get; }
        public string LensDeviceId { get; }
        bool Active { get; } // Used to indicate the device is available for API calls

        bool WasActiveBeforeDetach { get; } // Stores the Active state at the very beginning of device detach event. This flag is later informational.

        // A device has either of either bulk or single setting reading support.
        // Never both.
        bool SupportsBulkSettingsReading { get; }

        /// <summary>
        /// Writable, unlike the identity properties, and null is an allowed value.
        /// </summary>
        EarCushionType? EarCushionType { get; set; }

        // Indicates that device must be deactivated and reactivated because detach was blocked previously
        bool DetachWasBlocked { get; }

        // Operations
        void StuckInDfu();
        void StuckInDfuRecoveredToDfu();
        void Reboot();
        void Reset();
        /// <summary>
        /// The list may be null; callers check before enumerating.
        /// </summary>
        Task<List<Setting>?> GetSettingsAsync(CancellationToken cancellationToken);
        Task<List<Setting>?> GetSettingsMetadataAsync(CancellationToken cancellationToken);
        /// <summary>
        /// May return null; callers check before use.
        /// </summary>
        Task<Setting?> GetSettingAsync(string name, CancellationToken cancellationToken);
        Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings);
        Task<string> CheckFirmwareUpdateAsync(CancellationToken cancellationToken);
        Task<bool> RequestFirmwareUpdateAsync(CancellationToken cancellationToken);

        /// <summary>
        /// value and valuesCompound may both be null.
        /// </summary>
        Task SetSettingAsync(string name, object? value,
            IEnumerable<BusListSettingsValueCompound>? valuesCompound, bool autoMode, CancellationToken cancellationToken);

        Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
        void PrepareForDfu();
        void PrepareBeforeDfu();
        void ReleaseFromDfu();
        IDevice Historicize();
        Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken);
        Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken);
        void Dispose();

        // this property contains CallID of device's current call only when it's in a call
        // otherwise it contains null
        string? ActiveCallId { get; set; }
    }
}
