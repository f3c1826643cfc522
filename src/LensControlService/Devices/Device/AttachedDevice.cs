/*
 * Tracks one physical device that may be reachable over several bus connections at once
 * (Bluetooth, USB, IP or auth paths), stored by connection type. The constructor subscribes to
 * attach, detach, update, system and DFU-status events. Each handler first checks whether the
 * notification belongs to this device, then updates connections, state, identity and catalog data,
 * and raises Activated, Updated or Detached when the Active flag changes. AttachAsync is the first
 * entry point: it records the first connection, reads names and dock-specific settings, runs
 * UpdateAsync, restores identity from a historical record, and starts background firmware and
 * catalog work. Setting reads and writes go through a SettingsProvider using the primary
 * connection's bus path. The DFU methods coordinate State with DfuExecutorState so that attach and
 * detach notifications during a firmware transfer do not tear the device down.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Settings;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// Simplifying the using statement here leads to ambiguity. Keep it this way.
using DeviceEventSubscription = LensControlService.Events.ISubscription;

namespace LensControlService.Devices.Device
{
    /// <summary>
    /// One instance stands for one device for the life of its attachment. Every instance receives
    /// every enumeration and device event and filters them itself, so the matching rules in
    /// IsNotificationForThisDevice decide which object a notification changes.
    /// </summary>
    internal sealed class AttachedDevice : IAttachedDevice
    {
        /// <summary>
        /// Bus paths that begin with this prefix are classed as "auth" connections by
        /// GetConnectionProtocol instead of "USB", so they get their own slot in Connections.
        /// </summary>
        private const string AuthPathIdentifier = "AUTH";
        /// <summary>
        /// Entry names inside the compound value of the earbud peer connection settings, compared
        /// with exact string equality in GetEarbudPeerConnectionStatusValueAsync.
        /// </summary>
        private const string PrimaryDevicePropertyName = "Primary Device";
        private const string StatusPropertyName = "Status";
        /// <summary>
        /// Returned as LensProductId for every IP-connected device, whatever its Pid, and without
        /// the TAA or unencrypted suffixes.
        /// </summary>
        private const string TC10DevicePid = "TC10-pc";
        /// <summary>
        /// Its compound value holds the charge case state at index 0 and the left and right earbud
        /// states at indices 1 and 2. OnSettingChanged consumes it and does not forward it to
        /// SettingChanged subscribers.
        /// </summary>
        private const string DeviceComponentsStatusSettingName = "Device Components Status";
        private const string BladerunnerDfuProtocolTypeSettingName = "Bladerunner DFU Protocol Type";
        /// <summary>
        /// The only system event type OnDeviceSystemEvent accepts; any other type makes it throw.
        /// </summary>
        private const string PeripheralStatusChangeEventType = "device_status_change";
        /// <summary>
        /// Copied from the client context at construction. When true, a Stale device still counts
        /// as Active, and UpdateAsync keeps reading its properties.
        /// </summary>
        private readonly bool includeAllDevices;
        /// <summary>
        /// Names of settings that once threw SettingNotSupportedException, matched
        /// case-insensitively. Nothing removes entries, so such a setting is never requested again
        /// for this instance and always reads as null.
        /// </summary>
        private readonly HashSet<string> unsupportedSettings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards unsupportedSettings because setting reads can overlap, for example the two
        /// parallel name reads in GetCustomDeviceName.
        /// </summary>
        private readonly object unsupportedSettingsLock = new();
        /// <summary>
        /// Upper bound on MAC address retries in InitializeMacAddressWithRetriesAsync; zero or less
        /// disables the retry path.
        /// </summary>
        private readonly int lensDeviceIdRetryMax;
        /// <summary>
        /// Base delay in milliseconds for the MAC retry loop, doubled on each attempt.
        /// </summary>
        private readonly int lensDeviceIdRetryInitialDelayMs;
        /// <summary>
        /// Token source shared by setting reads and background tasks. Dispose cancels it, which
        /// ends pending reads and the retry delay loop.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new();
        /// <summary>
        /// Records, per DeviceId, whether the last fuzzy cloud firmware query returned a version.
        /// UpdateDeviceDetailsFromProductCatalogAsync reads it when it publishes
        /// DeviceUpdatedFromProductCatalog.
        /// </summary>
        private ConcurrentDictionary<string, bool> MatchedFirmwareDetails { get; } = new();
        private readonly ILogger<AttachedDevice> logger;
        private readonly IDeviceEnumeration deviceEnumeration;
        private readonly IDeviceOperations deviceOperations;
        private readonly IDeviceEvents deviceEvents;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly IHardwareProductDataProvider hardwareProductDataProvider;
        private readonly ISettingsProvider settingsProvider;
        private readonly DeviceEventSubscription subscription;
        /// <summary>
        /// Log prefix. It starts as the per-instance GUID and switches to DeviceId in UpdateAsync
        /// once the device reaches a processable state.
        /// </summary>
        private string logDeviceId = string.Empty;
        /// <summary>
        /// Parent bus path from the latest attach or adjust. RemoveConnection clears it when USB is
        /// lost, and a non-empty value makes Properties report the device as not directly connected
        /// over USB.
        /// </summary>
        private string parentBusDeviceId = string.Empty;
        /// <summary>
        /// Positions of each component's state in the Device Components Status compound value.
        /// </summary>
        private const int LeftEarbudStateIndex = 1;
        private const int RightEarbudStateIndex = 2;
        private const int ChargeCaseStateIndex = 0;
        /// <summary>
        /// A new GUID for each instance. It identifies the device in logs before a stable DeviceId
        /// exists.
        /// </summary>
        public string IntermittentDeviceId { get; } = System.Guid.NewGuid().ToString();
        public string DeviceId { get; private set; } = string.Empty;
        public string ProductName { get; private set; } = string.Empty;
        public string ProductQuickStartUrl { get; private set; } = string.Empty;
        public string ProductUserGuideUrl { get; private set; } = string.Empty;
        public ProductImages ProductImages { get; private set; } = new();
        public string SystemName { get; private set; } = string.Empty;
        public SupportData SupportData { get; private set; } = new();
        public string Address { get; private set; } = string.Empty;
        public string ManufacturerName { get; private set; } = string.Empty;
        public string SerialNumber { get; private set; } = string.Empty;
        public string RecoveryArchivePath { get; private set; } = string.Empty;
        public string VersionNumber { get; private set; } = string.Empty;
        public string BladeRunnerAddress { get; private set; } = string.Empty;
        public string ParentDeviceId { get; private set; } = string.Empty;
        /// <summary>
        /// Bus path of the chosen primary connection, or empty when there are no connections. Every
        /// setting, property, reboot and reset call targets this path.
        /// </summary>
        public string PrimaryConnectionBusDeviceId => primaryConnection?.BusDeviceId ?? string.Empty;
        /// <summary>
        /// Bus path of the USB connection, if one is present. Properties reports it alongside the
        /// primary path.
        /// </summary>
        public string UsbConnectionBusDeviceId => Connections.TryGetValue("USB", out Connection? connection) ? connection.BusDeviceId : string.Empty;
        public bool IsMultiConnected => Connections.Count > 1;
        public DeviceType DeviceType { get; private set; } = DeviceType.NoDeviceFound;
        public int Pid { get; private set; }
        public int Vid { get; private set; }
        public int HeadsetPid { get; private set; }
        /// <summary>
        /// Bluetooth wins whenever it is present. Otherwise this is whichever connection type the
        /// dictionary enumerates first, or empty when there are none.
        /// </summary>
        public string DeviceConnectionTypeToHostPc => Connections.ContainsKey("Bluetooth") ?
                                                              "Bluetooth" : (!Connections.IsEmpty ? Connections.Keys.First() : string.Empty);
        public DeviceDfuProtocol DfuProtocol { get; private set; }
        public string BladerunnerDfuProtocolType { get; private set; } = string.Empty;
        public string TattooSerialNumber { get; private set; } = string.Empty;
        /// <summary>
        /// Prefers the tattoo serial and falls back to the bus serial. A tattoo serial made only of
        /// whitespace counts as missing.
        /// </summary>
        public string DisplaySerialNumber =>
             !string.IsNullOrWhiteSpace(TattooSerialNumber) ? TattooSerialNumber : SerialNumber;
        private string ColorCode { get; set; } = string.Empty;
        public bool IsAbleToBePrimaryForCallControl { get; private set; }
        public bool IsLanguageChangeForbidden { get; private set; }
        public bool HasChargeCase { get; private set; }
        public string BuildCode { get; private set; } = string.Empty;
        public string FirmwareVersion { get; private set; } = string.Empty;
        /// <summary>
        /// Set to Running by PrepareForDfu and back to NotRunning by ReleaseFromDfu. OnAttached and
        /// OnDetached consult it to suppress connection changes during a transfer.
        /// </summary>
        public DfuRunningState DfuExecutorState { get; private set; } = DfuRunningState.NotRunning;
        public DfuRunningState DfuRunningState => DfuExecutorState;
        /// <summary>
        /// Set when OnDetached withholds the Detached event because a Bladerunner or Genesys
        /// transfer is running. OnAttached clears it on a Genesys attach once DFU is no longer
        /// running.
        /// </summary>
        public bool DetachWasBlocked { get; private set; } = false;
        /// <summary>
        /// Reads the device property again on every access, blocking on the device call. Properties
        /// and VerifyFirmwareVersionAsync each trigger a fresh read.
        /// </summary>
        public FirmwareComponentsVersions FirmwareComponentsVersions =>
            FirmwareComponentsVersionsParsers.FromDeviceJson(LoadTextProperty(DeviceProperty.CompactFirmwareComponentsVersions));
        public string LensProductId { get; private set; } = string.Empty;
        /// <summary>
        /// Same property as FirmwareComponentsVersions, converted into the component list the cloud
        /// firmware query expects. It is also re-read on each access.
        /// </summary>
        public List<DeviceComponentInput> FirmwareComponentsForMatching =>
            FirmwareComponentsVersionsParsers.ConvertDeviceJsonToFirmwareQueryInput(LoadTextProperty(DeviceProperty.CompactFirmwareComponentsVersions));
        /// <summary>
        /// Set when a name setting changes to a non-empty value. It is cleared by restore defaults
        /// or factory reset, and restored from the historical record in AttachAsync. It decides
        /// whether catalog names override LegacyHeadset names.
        /// </summary>
        private bool HasBeenRenamed { get; set; } = false;
        public string MacAddress { get; private set; } = string.Empty;
        public string LensDeviceId { get; private set; } = string.Empty;
        /// <summary>
        /// False only for notifications from the library named legacy32Lib; set in UpdateAsync.
        /// </summary>
        public bool SupportsBulkSettingsReading { get; private set; } = true;
        public HardwareModel HardwareModel { get; private set; } = new();
        public DeviceEncryption DeviceEncryption { get; private set; } = DeviceEncryption.Unknown;

        /// <summary>
        /// Chosen by UpdateConnectionProperties: Bluetooth first, then USB, then any remaining
        /// connection. It is null only when Connections is empty.
        /// </summary>
        private Connection? primaryConnection;
        /// <summary>
        /// At most one connection per type string. Adding a connection of an existing type replaces
        /// the earlier one.
        /// </summary>
        private ConcurrentDictionary<string, Connection> Connections { get; } = new();
        /// <summary>
        /// Rebuilt from Connections on each change. AddConnection and UpdateConnection read its
        /// first entry to decide isThirdPartyDevice.
        /// </summary>
        private ImmutableList<ConnectionDetails> connectionDetails = [];

        /// <summary>
        /// Besides storing dependencies, the constructor subscribes to all device event sources.
        /// Handlers can therefore run as soon as the object exists, before AttachAsync has
        /// populated any connection.
        /// </summary>
        public AttachedDevice(
            ILoggerFactory loggerFactory,
            IDeviceEnumeration deviceEnumeration,
            IDeviceOperations deviceOperations,
            IDeviceEvents deviceEvents,
            IGraphQlQuery graphQlQuery,
            DeviceEventSubscription subscription,
            ICertificatesUtilities certificateUtilties,
            IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
            IHardwareProductDataProvider hardwareProductDataProvider,
            IClientContextProvider clientContextProvider,
            IServiceProvider serviceProvider,
            DeviceType deviceType)
        {
            logger = loggerFactory.CreateLogger<AttachedDevice>();
            this.deviceEnumeration = deviceEnumeration;
            this.deviceOperations = deviceOperations;
            this.deviceEvents = deviceEvents;
            this.graphQlQuery = graphQlQuery;
            this.subscription = subscription;
            this.hardwareProductDataProvider = hardwareProductDataProvider;
            includeAllDevices = clientContextProvider.IncludeAllDevices;
            lensDeviceIdRetryMax = lensDeviceIdOptions.Value.LensDeviceIdRetryMax;
            lensDeviceIdRetryInitialDelayMs = lensDeviceIdOptions.Value.LensDeviceIdRetryInitialDelayMs;
            logDeviceId = IntermittentDeviceId;
            DeviceType = deviceType;

            // The using declaration disposes the registry when the constructor returns. It is
            // passed only into the SettingsProvider constructor, and the provider receives this
            // object as its device.
            using var settingConfigRegistry = new SettingConfigRegistry(deviceOperations, loggerFactory);
            settingsProvider = new SettingsProvider(loggerFactory, this, deviceOperations, graphQlQuery, deviceEvents, subscription, certificateUtilties, serviceProvider, deviceType, settingConfigRegistry);
            // Each subscription here has a matching unsubscription in Dispose. Without Dispose,
            // the event sources keep this instance reachable and keep calling it.
            deviceEnumeration.Attached += OnAttached;
            deviceEnumeration.Detached += OnDetached;
            deviceEvents.Updated += OnUpdated;
            deviceEvents.SystemEvent += OnDeviceSystemEvent;
            deviceEvents.DeviceManagedDFUStatusChanged += OnDFUStatusChanged;
            settingsProvider.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Builds a new snapshot on every access. Attached is always true and LastAttachedUtc is
        /// always the current time. The firmware component read blocks on the device, so frequent
        /// access costs a device call each time. IsConnectedDirectlyViaUsb needs a USB connection,
        /// no other connection and no parent bus path.
        /// </summary>
        public DeviceData Properties => new()
        {
            DeviceId = DeviceId,
            ParentDeviceId = ParentDeviceId,
            Pid = Int.ToHexString(Pid),
            Vid = Int.ToHexString(Vid),
            PrimaryConnectionBusDeviceId = PrimaryConnectionBusDeviceId,
            ProductName = ProductName,
            ManufacturerName = ManufacturerName,
            SerialNumber = SerialNumber,
            TattooSerialNumber = TattooSerialNumber,
            DisplaySerialNumber = DisplaySerialNumber,
            BuildCode = BuildCode,
            FirmwareComponents = FirmwareComponentsVersions,
            FirmwareVersion = FirmwareVersion,
            Attached = true,
            DfuMode = DfuExecutorState == DfuRunningState.Running,
            BladerunnerDfuProtocolType = BladerunnerDfuProtocolType ?? string.Empty,
            LastAttachedUtc = DateTime.UtcNow,
            State = State,
            MultiComponentState = MultiComponentState,
            LensProductId = LensProductId,
            DfuProtocol = DfuProtocol,
            Address = Address,
            DeviceConnectionTypeToHostPc = DeviceConnectionTypeToHostPc,
            MacAddress = MacAddress,
            SystemName = SystemName,
            LensDeviceId = LensDeviceId,
            TaaCompliant = taaCompliant,
            DeviceType = DeviceType,
            ProductQuickStartUrl = ProductQuickStartUrl,
            ProductUserGuideUrl = ProductUserGuideUrl,
            ProductImages = ProductImages,
            IsAbleToBePrimaryForCallControl = IsAbleToBePrimaryForCallControl,
            UsbConnectionBusDeviceId = UsbConnectionBusDeviceId,
            PeerDevices = peerDevices,
            IsConnectedDirectlyViaUsb = Connections.ContainsKey("USB") && IsMultiConnected == false && string.IsNullOrEmpty(parentBusDeviceId),
            ColorCode = ColorCode,
            PrimaryEarbudSide = PrimaryEarbudSide,
            HardwareModel = HardwareModel,
            BluetoothAddress = Connections.TryGetValue("Bluetooth", out Connection? bluetoothConnection) ? bluetoothConnection.Address : string.Empty,
            ConnectionDetails = connectionDetails,
            IsThirdPartyDevice = isThirdPartyDevice,
            SupportData = SupportData,
            HasChargeCase = HasChargeCase,
            RecoveryArchivePath = RecoveryArchivePath,
            WasActiveBeforeDetach = WasActiveBeforeDetach,
            EarCushionType = EarCushionType,
            IsLanguageChangeForbidden = IsLanguageChangeForbidden,
            DeviceEncryption = DeviceEncryption,
            HasBeenRenamed = HasBeenRenamed,
        };

        /// <summary>
        /// Example: with includeAllDevices false, a Stale device is inactive; with it true, the
        /// same device is active. A Faulted or Detached device, or any device whose DeviceId is
        /// still empty or whitespace, is inactive either way.
        /// </summary>
        public bool Active =>
            State != DeviceState.Faulted &&
            (includeAllDevices || State != DeviceState.Stale) &&
            State != DeviceState.Detached && !string.IsNullOrWhiteSpace(DeviceId);

        public string ActiveCallId { get; set; } = string.Empty;
        /// <summary>
        /// GetSettingsAsync and GetSettingsMetadataAsync differ only in the boolean passed to the
        /// provider. Both target the primary connection path.
        /// </summary>
        public async Task<List<Setting>?> GetSettingsAsync(CancellationToken cancellationToken)
        {
            return await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId!, true, cancellationToken);
        }
        public async Task<List<Setting>?> GetSettingsMetadataAsync(CancellationToken cancellationToken)
        {
            return await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId!, false, cancellationToken);
        }

        public async Task<Setting?> GetSettingAsync(string name, CancellationToken cancellationToken)
        {
            return await settingsProvider.GetSettingAsync(PrimaryConnectionBusDeviceId!, name, cancellationToken);
        }

        public async Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings)
        {
            return await settingsProvider.ApplySettingRelationshipsAsync(settings);
        }

        public async Task<string?> CheckFirmwareUpdateAsync(CancellationToken cancellationToken)
        {
            return await settingsProvider.CheckFirmwareUpdateAsync(PrimaryConnectionBusDeviceId!, cancellationToken);
        }

        public async Task<bool> RequestFirmwareUpdateAsync(CancellationToken cancellationToken)
        {
            return await settingsProvider.SendFirmwareUpdateRequestAsync(PrimaryConnectionBusDeviceId!, cancellationToken);
        }

        /// <summary>
        /// Wraps the request for the primary path and this device's current type. The provider
        /// handles validation and delivery.
        /// </summary>
        public async Task SetSettingAsync(string name, object value, IEnumerable<BusListSettingsValueCompound>? valuesCompound, bool autoMode, CancellationToken cancellationToken)
        {
            await settingsProvider.SetSettingAsync(new DeviceSettingRequestData()
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId!,
                SettingName = name,
                SettingValue = value,
                AutoMode = autoMode,
                SettingValueCompound = valuesCompound
            }, cancellationToken);
        }

        public event Action<IAttachedDevice>? Updated;

        /// <summary>
        /// Raised from OnUpdated when Active goes from false to true, and at the end of AttachAsync
        /// when the device is already active.
        /// </summary>
        public event Action<IAttachedDevice>? Activated;

        /// <summary>
        /// Raised from OnUpdated when Active becomes false, and from OnDetached on a final detach,
        /// unless a Bladerunner or Genesys DFU transfer is running.
        /// </summary>
        public event Action<IAttachedDevice>? Detached;

        public event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDFUStatusChanged;

        public event Action<IAttachedDevice, Setting>? SettingChanged;

        /// <summary>
        /// Publicly settable, and also changed by notifications and the DFU methods. Active,
        /// IsProcessableState and the suppression logic all derive from it.
        /// </summary>
        public DeviceState State { get; set; } = DeviceState.Unknown;

        public MultiComponentState? MultiComponentState { get; private set; }
        /// <summary>
        /// Snapshot of Active taken in UpdateAsync and OnAttached. It is carried into Properties
        /// and therefore into historical records.
        /// </summary>
        public bool WasActiveBeforeDetach { get; private set; }
        public EarbudSide? PrimaryEarbudSide { get; private set; }

        public EarCushionType? EarCushionType { get; set; }

        /// <summary>
        /// Filled only for devices handled by the docks handler, from the Provisioning Device Id
        /// setting. GetLensDeviceId prefers it over MAC and serial.
        /// </summary>
        private string provisioningDeviceId = string.Empty;
        /// <summary>
        /// Set by InitializeLensDeviceId. Until then GetLensDeviceId does not fall back to the MAC
        /// address or serial number.
        /// </summary>
        private bool identityInitialized;
        /// <summary>
        /// Peer earbud and charge case data. It is replaced on each qualifying update, and later
        /// steps set its side and states.
        /// </summary>
        private PeerDevices? peerDevices;
        private bool isThirdPartyDevice;
        /// <summary>
        /// Null for devices not handled by the docks handler. GetLensProductId treats null like
        /// false.
        /// </summary>
        private bool? taaCompliant;

        private bool disposed;

        [SuppressMessage("Usage", "VSTHRD012:Provide JoinableTaskFactory where allowed", Justification = "Unit test mocking issues")]
        private async void OnUpdated(DeviceNotificationData data)
        {
            try
            {
                if (!IsNotificationForThisDevice(data))
                {
                    return;
                }

                // While in DfuMode, update notifications are dropped completely. State leaves
                // DfuMode through OnAttached/Adjust, ReleaseFromDfu or StuckInDfu.
                if (State == DeviceState.DfuMode)
                {
                    return;
                }

                var previouslyActive = Active;

                // The connection is refreshed first so that primaryConnection and Pid are current
                // when UpdateAsync compares paths and builds the id.
                UpdateConnection(data);
                await UpdateAsync(data);

                // If the system name is specified in the notification data, use it.
                if (!string.IsNullOrWhiteSpace(data.Name))
                {
                    SystemName = data.Name;
                }

                if (Active)
                {
                    if (!previouslyActive)
                    {
                        // Not awaited; the method logs its own failures. It runs with the
                        // FirmwareVersion known at this moment, and VerifyFirmwareVersionAsync
                        // writes the setting again later.
                        _ = SetFirmwareVersionSettingAsync(data.BusDeviceId, cancellationTokenSource.Token);

                        Activated?.Invoke(this);

                        // Not awaited. Catalog data, custom name and firmware matching finish in
                        // the background and raise Updated themselves.
                        _ = UpdateDeviceDetailsFromProductCatalogAsync();
                    }
                    else
                    {
                        Updated?.Invoke(this);
                    }
                }
                else
                {
                    if (previouslyActive)
                    {
                        // Raised only on the transition from active to inactive, so repeated
                        // updates for an inactive device raise nothing.
                        Detached?.Invoke(this);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to handle device update", logDeviceId);
            }
        }

        /// <summary>
        /// Device Components Status is handled entirely here. Updated fires only if the left or
        /// right earbud state actually changed, and SettingChanged is never raised for it. Every
        /// other setting is forwarded to SettingChanged after the rename handling.
        /// </summary>
        private void OnSettingChanged(Setting setting)
        {
            if (setting.Name == DeviceComponentsStatusSettingName)
            {
                if (GetMulticomponentStateFromSetting(setting))
                {
                    Updated?.Invoke(this);
                }
                return;
            }

            // A name change with an empty value does not rename the device and does not clear the
            // flag, but it is still forwarded below.
            if (setting.Name is "General Device Name" or "Custom Name" && !string.IsNullOrEmpty(setting.ValueString))
            {
                HasBeenRenamed = true;
                ProductName = setting.ValueString;
                Updated?.Invoke(this);
            }
            else if (setting.Name is "Restore Defaults" or "Factory Reset")
            {
                HasBeenRenamed = false;
            }

            SettingChanged?.Invoke(this, setting);
        }

        /// <summary>
        /// Refreshes the device's state from a notification in a fixed order: protocol and Vid,
        /// Pid, product id, serial, type, firmware fallback, peer data, then DeviceId. The id
        /// depends on Pid, serial and the charge case serial, so those must be set first. If the
        /// state is not processable, the method stops before reading further properties, MAC and
        /// lens id.
        /// </summary>
        private async Task UpdateAsync(DeviceNotificationData data)
        {
            // Only the primary connection may change DfuProtocol, Vid and State. Notifications
            // from secondary paths still refresh Pid, serial and type.
            var primaryDevice = PrimaryConnectionBusDeviceId == data.BusDeviceId;
            if (primaryDevice)
            {
                DfuProtocol = data.DfuProtocol;
                Vid = data.Vid;
            }
            // Overrides the Pid that UpdateConnectionProperties copied from the primary
            // connection, using the notifying connection's Pid instead.
            AdjustPidForDfu(data);

            // Computed from the current Pid and SystemName, the notification's device type and
            // this device's TAA flag. SystemName may still hold an earlier value, because the
            // notification's name is applied only after UpdateAsync returns.
            LensProductId = GetLensProductId(data.Connection, data.DeviceEncryption, data.DeviceType);
            SerialNumber = !string.IsNullOrEmpty(data.SerialNumber) ? data.SerialNumber : LoadTextProperty(DeviceProperty.SerialNumber) ?? string.Empty;

            if (primaryDevice)
            {
                State = data.State;
            }

            GetDeviceType(data);

            // The Firmware version for subscriptions can be set by a setting, however, should
            // that setting not be applied, we default to the version properties on the device.
            if (string.IsNullOrWhiteSpace(FirmwareVersion))
            {
                // Only fills an empty version. A value already written, for example by
                // VerifyFirmwareVersionAsync, survives later updates.
                FirmwareVersion = VersionsHelper
                    .TrimPrecedingLetterVFromVersionString(LoadTextProperty(DeviceProperty.FirmwareVersion));
            }

            // ConnectionType comes from the primary connection when one exists. The id inputs
            // therefore do not depend on which connection sent the notification.
            var primaryDeviceData = new DeviceInfo
            {
                Vid = Vid,
                Pid = Pid,
                ConnectionType = primaryConnection?.Type ?? data.Connection,
                SerialNumber = SerialNumber,
                DeviceType = data.DeviceType,
                DeviceAddress = data.Address,
                DevicePath = data.BusDeviceId,
                FirmwareVersion = FirmwareVersion,
            };

            // Must run before id generation, because the charge case serial it may read is passed
            // to IdGenerator below.
            await GetPeerDeviceDataAsync(data.Connection);

            if (!DeviceId.Contains("HP_NTW")) // If the device is a network center then don't adjust the id
            {
                // DeviceId is recomputed on every update. Any input change, such as a newly read
                // serial or charge case serial, is passed to IdGenerator each time.
                DeviceId = IdGenerator.Generate(primaryDeviceData, peerDevices?.ChargeCase?.GenesSerialNumber);
            }

            if (string.IsNullOrEmpty(DeviceId) && logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("IdGenerator returned an empty DeviceId for device with Vid: {Vid}, Pid: {Pid}, SerialNumber: {SerialNumber}, Connection type: {Connection}, Device Type: {DeviceType}", Vid, Pid, SerialNumber, data.Connection, data.DeviceType);
            }
            // ParentDeviceId is rebuilt only when the notification names a parent. Otherwise the
            // previous value stays.
            if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
            {
                var parentDeviceData = new DeviceInfo
                {
                    Vid = data.ParentVid,
                    Pid = data.ParentPid,
                    ConnectionType = data.ParentConnection,
                    SerialNumber = data.ParentSerialNumber,
                    DeviceType = data.DeviceType,
                };

                ParentDeviceId = IdGenerator.Generate(parentDeviceData);
            }

            // Runs for earbuds only. It must come before WasActiveBeforeDetach and
            // UpdatePeerDeviceState, which rely on the earbud states.
            await GetMulticomponentStateAsync(data);

            // Remember whether this device was active to detect changes in active status later
            WasActiveBeforeDetach = Active;

            RecoveryArchivePath = data.RecoveryArchivePath;
            // A network-center device that is Online but has no firmware version triggers a
            // service restart request on the subscription bus. The request is published on every
            // such update.
            if (DeviceId.Contains("HP_NTW")
                && State == DeviceState.Online
                && string.IsNullOrWhiteSpace(FirmwareVersion))
            {
                logger.LogDebug("[{LogDeviceId:l}] Problematic TC10 discovered, restarting MIRIVO service", logDeviceId);
                subscription.Publish(new MtrServiceRestartRequested());
            }

            // Only Online or DfuMode devices, or Stale ones when includeAllDevices is set,
            // continue. Example: a Faulted device stops here and keeps its earlier manufacturer,
            // MAC and lens id values.
            if (!((State == DeviceState.Online || State == DeviceState.DfuMode)
                  || (includeAllDevices && State == DeviceState.Stale)))
            {
                return;
            }

            // From here on, log lines carry the persistent DeviceId instead of the per-instance
            // GUID.
            if (logDeviceId != DeviceId && logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Switching log to persistent device id [{DeviceId}]", logDeviceId, DeviceId);
                logDeviceId = DeviceId;
            }

            logger.LogDebug("[{LogDeviceId:l}] Read firmware version {FirmwareVersion} from device", logDeviceId, FirmwareVersion);
            // The library name is matched exactly; any other library, including null, enables bulk
            // reads.
            SupportsBulkSettingsReading = data.Library != "legacy32Lib";

            // Used at the same method time for simplicity as there's no other property info for devices at the moment.
            ManufacturerName = LoadTextProperty(DeviceProperty.ManufacturerName);
            // Each property load blocks on the device and yields an empty string on failure, so a
            // failed read clears the earlier value.
            VersionNumber = LoadTextProperty(DeviceProperty.DevicePlatformVersion);
            BladeRunnerAddress = LoadTextProperty(DeviceProperty.BladerunnerDeviceAddress);
            TattooSerialNumber = LoadTextProperty(DeviceProperty.TattooSerialNumber);

            BuildCode = LoadTextProperty(DeviceProperty.BuildCode);

            // Set Bladerunner DFU Protocol type settings detail to front end.
            await SetBladerunnerDfuProtocolTypeAsync();

            // Set color code detail to front end.
            await SetColorCodeAsync();

            // Set primary and peer earbud sides.
            if (DeviceType == DeviceType.Earbuds)
            {
                await SetPrimaryAndPeerEarbudSideAsync();
            }

            // Returns empty unless the connection type or device type permits a MAC read and the
            // state is Online or Faulted.
            MacAddress = await GetMacAddressAsync(data.Connection);
            // Before identity initialization this can only yield the IP camera serial or the
            // provisioning id; otherwise it keeps the current LensDeviceId.
            LensDeviceId = GetLensDeviceId();

            // Update peer device state after component status is available
            UpdatePeerDeviceState();
            
            // These are copied after the early return, so devices in non-processable states keep
            // their previous values for these three.
            IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;
            HasChargeCase = data.HasChargeCase;
            DeviceEncryption = data.DeviceEncryption;
        }

        /// <summary>
        /// An unsupported or failed read yields an empty string, which then replaces any earlier
        /// value.
        /// </summary>
        private async Task SetBladerunnerDfuProtocolTypeAsync()
        {
            var bladeRunnerProtocolType = await GetSettingValueAsStringAsync(BladerunnerDfuProtocolTypeSettingName, cancellationTokenSource.Token);
            BladerunnerDfuProtocolType = bladeRunnerProtocolType;

            logger.LogDebug("[{LogDeviceId:l}] Read Bladerunner DFU protocol type {BladerunnerDfuProtocolType}", logDeviceId, BladerunnerDfuProtocolType);
        }

        /// <summary>
        /// Runs for Unknown, Headset and Earbuds types only. Other types keep their earlier
        /// ColorCode.
        /// </summary>
        private async Task SetColorCodeAsync()
        {
            if (DeviceType != DeviceType.Unknown && DeviceType != DeviceType.Headset && DeviceType != DeviceType.Earbuds)
            {
                return;
            }

            var deviceColorCode = await GetSettingValueAsStringAsync("Color Code", cancellationTokenSource.Token);
            ColorCode = deviceColorCode;

            logger.LogDebug("[{LogDeviceId:l}] Read color code {ColorCode}", logDeviceId, ColorCode);
        }

        /// <summary>
        /// Reads the right side first, then the left. If both or neither claim primary, a warning
        /// is logged and right wins only when it claims primary. Example: both false gives Left;
        /// both true gives Right; right false and left true gives Left. The peer record, when
        /// present, gets the opposite side.
        /// </summary>
        private async Task SetPrimaryAndPeerEarbudSideAsync()
        {
            var rightEarbudPeerConnectionStatus = await GetEarbudPeerConnectionStatusValueAsync("Right Earbud Peer Connection Status", EarbudSide.Right);
            var leftEarbudPeerConnectionStatus = await GetEarbudPeerConnectionStatusValueAsync("Left Earbud Peer Connection Status", EarbudSide.Left);
            var isPrimaryDeviceOnRightEarbud = rightEarbudPeerConnectionStatus.IsPrimaryDevice;
            var isPrimaryDeviceOnLeftEarbud = leftEarbudPeerConnectionStatus.IsPrimaryDevice;

            if (isPrimaryDeviceOnRightEarbud && isPrimaryDeviceOnLeftEarbud || !isPrimaryDeviceOnRightEarbud && !isPrimaryDeviceOnLeftEarbud)
            {
                logger.LogWarning("[{LogDeviceId:l}] Both earbuds reported same primary device status: Right: {RightEarbudStatus}, Left: {LeftEarbudStatus}.", logDeviceId, isPrimaryDeviceOnRightEarbud, isPrimaryDeviceOnLeftEarbud);
            }

            PrimaryEarbudSide = isPrimaryDeviceOnRightEarbud ? EarbudSide.Right : EarbudSide.Left;

            if (peerDevices is not null)
            {
                // The with expression produces a new PeerDevices object. Earbud and ChargeCase
                // still refer to the same instances, so later state updates to them still apply.
                peerDevices = peerDevices with
                {
                    EarbudSide = PrimaryEarbudSide == EarbudSide.Right ?
                        EarbudSide.Left : EarbudSide.Right
                };
                logger.LogDebug("[{LogDeviceId:l}] Peer earbud side set to {EarbudSide}", logDeviceId, peerDevices.EarbudSide);
            }

            logger.LogDebug("[{LogDeviceId:l}] Primary earbud side set to {PrimaryEarbudSide}", logDeviceId, PrimaryEarbudSide);
        }

        /// <summary>
        /// Priority order: a version from the fuzzy cloud query wins, otherwise the device's SetId,
        /// otherwise a version derived from components. Example: SetId "S1" with an empty cloud
        /// result gives "S1"; empty SetId and a failed query fall through to
        /// GetFirmwareVersionFromComponentsAsync. The result replaces FirmwareVersion and is
        /// written back as the Firmware Version setting.
        /// </summary>
        private async Task VerifyFirmwareVersionAsync()
        {
            var firmwareComponentsForMatching = FirmwareComponentsForMatching;
            var deviceComponents = FirmwareComponentsVersions;
            var matchedVersion = "";
            if (!string.IsNullOrWhiteSpace(deviceComponents.SetId))
            {
                matchedVersion = deviceComponents.SetId;
            }

            try
            {
                var fuzzyFirmwareMatcher = new FuzzyCloudFirmwareMatcher(logger, graphQlQuery);
                var versionFromFuzzyQuery = await fuzzyFirmwareMatcher.GetFirmwareVersionAsync(
                    LensProductId, firmwareComponentsForMatching, FirmwareVersion, deviceComponents, cancellationTokenSource.Token);
                // Stores whether this query returned a version for the current DeviceId. If the
                // query throws, the previous entry stays unchanged.
                MatchedFirmwareDetails.AddOrUpdate(DeviceId, !string.IsNullOrEmpty(versionFromFuzzyQuery), (key, oldValue) => !string.IsNullOrEmpty(versionFromFuzzyQuery));
                if (!string.IsNullOrEmpty(versionFromFuzzyQuery))
                {
                    matchedVersion = versionFromFuzzyQuery;
                }

            }
            catch (Exception ex)
            {
                // The cloud query failure is logged but not rethrown, so the SetId or component
                // fallback still runs.
                logger.LogError(ex, "Failed Matched Query for pid: {0}, checking setid or using Device Components", LensProductId);
            }

            if (string.IsNullOrWhiteSpace(matchedVersion))
            {
                matchedVersion = await GetFirmwareVersionFromComponentsAsync(deviceComponents, FirmwareVersion);
            }

            FirmwareVersion = matchedVersion;
            logger.LogDebug("[{LogDeviceId:l}] Firmware version {FirmwareVersion}", logDeviceId, FirmwareVersion);
            // Not wrapped in try/catch. A failure here faults this task, which makes Task.WhenAll
            // throw in UpdateDeviceDetailsFromProductCatalogAsync, and that method logs it and
            // skips the catalog update.
            await settingsProvider.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId!,
                SettingName = "Firmware Version",
                SettingValue = FirmwareVersion,
            }, CancellationToken.None);
        }

        /// <summary>
        /// Chooses the first non-empty, non-zero component in the order Usb, Headset, Base,
        /// Bluetooth, and falls back to firmwareVersion when all are empty or zero. A Usb value
        /// equal to firmwareVersion with its dots removed returns firmwareVersion instead. Example:
        /// firmwareVersion "1.2.3" with Usb "123" gives "1.2.3"; Usb "0" and Headset "45" gives
        /// "45".
        /// </summary>
        private async Task<string> GetFirmwareVersionFromComponentsAsync(FirmwareComponentsVersions components, string firmwareVersion)
        {
            return await Task.Run(() =>
            {
                // The Base and Usb compoents are null for the Legacy Blackwidow Devices.
                if (DeviceType == DeviceType.LegacyHeadset &&
                    !VersionsHelper.IsEmptyOrZero(firmwareVersion))
                {
                    return firmwareVersion;
                }
                return VersionsHelper.IsEmptyOrZero(components.Usb) ?
                                                VersionsHelper.IsEmptyOrZero(components.Headset) ?
                                                    VersionsHelper.IsEmptyOrZero(components.Base) ?
                                                        VersionsHelper.IsEmptyOrZero(components.Bluetooth) ?
                                                             firmwareVersion :
                                                             (string)components.Bluetooth : (string)components.Base : (string)components.Headset :
                                                             components.Usb != firmwareVersion.Replace(".", "") ?
                                                                (string)components.Usb :
                                                                firmwareVersion;
            });
        }

        /// <summary>
        /// Multi-component state exists only for earbuds. Other types keep whatever
        /// MultiComponentState they had.
        /// </summary>
        private async Task GetMulticomponentStateAsync(DeviceNotificationData data)
        {
            if (data.DeviceType != DeviceType.Earbuds)
            {
                return;
            }

            await InitializeMultiComponentStateAsync(data);
        }

        /// <summary>
        /// The peer is the earbud opposite the primary side. Example: primary Left gives the peer
        /// the RightEarbud state. Any other value, including a null side, gives it the LeftEarbud
        /// state. A missing state becomes Unknown.
        /// </summary>
        private void UpdatePeerDeviceState()
        {
            if (peerDevices?.Earbud != null)
            {
                peerDevices.Earbud.DeviceState = (PrimaryEarbudSide == EarbudSide.Left ? MultiComponentState?.RightEarbud : MultiComponentState?.LeftEarbud) ?? DeviceState.Unknown;
                logger.LogDebug("[{LogDeviceId:l}] Updated peer device state to {DeviceState}, PrimaryEarbudSide={PrimaryEarbudSide}, MultiComponentState=L:{LeftEarbud} R:{RightEarbud}", 
                    logDeviceId, peerDevices.Earbud.DeviceState, PrimaryEarbudSide, MultiComponentState?.LeftEarbud, MultiComponentState?.RightEarbud);
            }
        }

        /// <summary>
        /// Sources in order: state carried in the notification, an assumed all-online state while
        /// in DfuMode, then the Device Components Status setting. If the setting is unavailable or
        /// unparsable, MultiComponentState stays null.
        /// </summary>
        private async Task InitializeMultiComponentStateAsync(DeviceNotificationData data)
        {
            MultiComponentState = data.MultiComponentState;

            // If available already then nothing more to do here.
            if (MultiComponentState != null)
            {
                return;
            }

            if (data.State == DeviceState.DfuMode)
            {
                // Create a state as something's better than nothing.
                MultiComponentState = new MultiComponentState
                {
                    LeftEarbud = DeviceState.Online,
                    RightEarbud = DeviceState.Online,
                };
                return;
            }

            var deviceComponentStatus = await GetSettingOrNullAsync(DeviceComponentsStatusSettingName, cancellationTokenSource.Token);
            GetMulticomponentStateFromSetting(deviceComponentStatus);
        }

        /// <summary>
        /// The notification's type wins. Only NoDeviceFound falls back to the Category property,
        /// parsed by enum name; a failed parse leaves NoDeviceFound.
        /// </summary>
        private void GetDeviceType(DeviceNotificationData data)
        {
            DeviceType = data.DeviceType;

            if (DeviceType != DeviceType.NoDeviceFound)
            {
                return;
            }

            if (Enum.TryParse(LoadTextProperty(DeviceProperty.Category), out DeviceType deviceType))
            {
                DeviceType = deviceType;
            }
        }

        /// <summary>
        /// Runs for Earbuds. It also runs for Unknown types connected over USB, but only when the
        /// peer connection status setting is non-empty. If neither the peer earbud serial nor the
        /// charge case serial is found, the existing peerDevices is kept rather than cleared.
        /// </summary>
        private async Task GetPeerDeviceDataAsync(DeviceConnection deviceConnection)
        {
            if (DeviceType != DeviceType.Earbuds && DeviceType != DeviceType.Unknown)
            {
                return;
            }

            if (DeviceType == DeviceType.Unknown)
            {
                // For Unknown types this extra setting read is the probe that tells earbuds apart
                // from other unknown USB devices.
                if (deviceConnection != DeviceConnection.USB || await GetSettingValueAsStringAsync("Earbud Peer Connection Status", cancellationTokenSource.Token) == string.Empty)
                {
                    return;
                }
            }

            var primarySerialNumber = await GetSettingValueAsStringAsync("Earbud Peer Serial Number", cancellationTokenSource.Token);
            var primaryTattooSerialNumber = await GetSettingValueAsStringAsync("Earbud Peer Tattoo Serial Number", cancellationTokenSource.Token);
            var chargeCaseSerialNumber = await GetSettingValueAsStringAsync("Charge Case Peer Serial Number", cancellationTokenSource.Token);

            // A tattoo serial alone is not enough; at least one bus serial must be present to
            // create peer data.
            if (string.IsNullOrWhiteSpace(primarySerialNumber) && string.IsNullOrWhiteSpace(chargeCaseSerialNumber))
            {
                return;
            }

            peerDevices = new PeerDevices
            {
                Earbud = !string.IsNullOrWhiteSpace(primarySerialNumber) ?
                              new PeerDeviceData
                              {
                                  GenesSerialNumber = primarySerialNumber,
                                  TattooSerialNumber = primaryTattooSerialNumber
                              } : null,
                ChargeCase = !string.IsNullOrWhiteSpace(chargeCaseSerialNumber) ? new PeerDeviceData
                {
                    GenesSerialNumber = chargeCaseSerialNumber,
                } : null
            };
        }

        /// <summary>
        /// Returns true only when the parsed left or right earbud state differs from the current
        /// one, which tells OnSettingChanged whether to raise Updated. A null setting, a null
        /// compound value or an unparsable side state returns false without changes. The charge
        /// case state is applied to the peer record whenever it parses, even if the method returns
        /// false.
        /// </summary>
        private bool GetMulticomponentStateFromSetting(Setting? deviceComponentStatus)
        {
            if (deviceComponentStatus == null)
            {
                return false;
            }

            if (!Enum.TryParse(deviceComponentStatus?.ValueCompound?[LeftEarbudStateIndex].ValueEnum, out DeviceState deviceStateLeftEarbud) ||
                !Enum.TryParse(deviceComponentStatus?.ValueCompound?[RightEarbudStateIndex].ValueEnum, out DeviceState deviceStateRightEarbud))
            {
                return false;
            }

            if (Enum.TryParse(deviceComponentStatus?.ValueCompound?[ChargeCaseStateIndex].ValueEnum,
                   out DeviceState deviceStateChargeCase))
            {
                if (peerDevices?.ChargeCase != null)
                {
                    peerDevices.ChargeCase.DeviceState = deviceStateChargeCase;
                }
            }

            var newComponentState = new MultiComponentState()
            {
                LeftEarbud = deviceStateLeftEarbud,
                RightEarbud = deviceStateRightEarbud
            };

            // An unchanged state returns false, so OnSettingChanged raises no redundant Updated.
            if (MultiComponentState == newComponentState)
            {
                return false;
            }

            MultiComponentState = newComponentState;

            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the device answers, and uses the primary path current at
        /// call time. Any failure is logged and turned into an empty string, so callers cannot tell
        /// a failed read from an empty property.
        /// </summary>
        private string LoadTextProperty(DeviceProperty deviceProperty)
        {
            try
            {
                var value = deviceOperations.GetPropertyAsync(PrimaryConnectionBusDeviceId!, deviceProperty, CancellationToken.None).GetAwaiter().GetResult();
                return value;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId}] Failed to load property {Property}", logDeviceId, deviceProperty);
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the product id as hex Pid plus an optional "-taa" and then an optional
        /// "-unencrypted" suffix. Example: TAA-compliant and unencrypted gives the hex Pid followed
        /// by "-taa-unencrypted". IP connections always return the fixed pid without suffixes. IP
        /// cameras use ProductName as the base, and one system name and Pid combination uses a
        /// fixed substitute id.
        /// </summary>
        private string GetLensProductId(DeviceConnection deviceConnection, DeviceEncryption deviceEncryption, DeviceType deviceType)
        {
            if (deviceConnection == DeviceConnection.IP)
            {
                // For IP connected devices we report the original TC10 pid
                return TC10DevicePid;
            }

            var taaPostfix = taaCompliant ?? false ? "-taa" : string.Empty;
            var unencryptedPostfix = deviceEncryption == DeviceEncryption.Unencrypted ? "-unencrypted" : string.Empty;

            if (SystemName.Equals("HP Thunderbolt 4 Ultra 280W G6 Dock") &&
                Pid == 951)
            {
                logger.LogInformation("G6 H device variant 280 detected. Overriding LensProductId from 03B7 to 13B7 due to future FW PID mapping");
                return Int.ToHexString(5047) + taaPostfix + unencryptedPostfix;
            }

            if (deviceType == DeviceType.IPCamera)
            {
                return ProductName + taaPostfix + unencryptedPostfix;
            }

            return Int.ToHexString(Pid) + taaPostfix + unencryptedPostfix;
        }

        [SuppressMessage("Usage", "VSTHRD012:Provide JoinableTaskFactory where allowed", Justification = "Unit test mocking issues")]
        private async Task<string> GetMacAddressAsync(DeviceConnection deviceConnection)
        {
            if (!CanGetMacAddress(deviceConnection, DeviceType) || !IsProcessableState())
            {
                return string.Empty;
            }
            try
            {
                if (deviceConnection == DeviceConnection.IP)
                {
                    // For IP connected devices use MAC address setting
                    var setting = await GetSettingOrNullAsync(DevicePropertyNames.MacAddressPropName, cancellationTokenSource.Token);
                    var macAddress = setting?.Value?.ToString();

                    return !string.IsNullOrEmpty(macAddress)
                        ? macAddress
                        : string.Empty;
                }
                else
                {
                    // For the Legacy driver (and as a fallback for others) try to read the "Main MAC Address" setting
                    var mainMac = await GetSettingOrNullAsync(DevicePropertyNames.MainMacAddressName, cancellationTokenSource.Token);
                    var mainMacValue = mainMac?.Value?.ToString();

                    if (!string.IsNullOrEmpty(mainMacValue))
                    {
                        return mainMacValue;
                    }
                    else if (deviceConnection == DeviceConnection.Bluetooth)
                    {
                        // If the "Main MAC address" setting is empty then try to read the "Bluetooth MAC Address" property as this will also be passed from PolyBus
                        var btMac = await GetSettingOrNullAsync(DevicePropertyNames.BluetoothMacAddressName, cancellationTokenSource.Token);
                        var btMacValue = btMac?.Value?.ToString();

                        if (!string.IsNullOrEmpty(btMacValue))
                        {
                            // The Legacy driver gives us a BT MAC address on which we have to subtract 1 to actually get readings for this BT MAC address.
                            return MacAddressHelpers.SubtractOneFromMacAddress(btMacValue);
                        }
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Once LensDeviceId is non-empty it is returned unchanged. When it is empty, the order is:
        /// IP camera serial, provisioning id, and, only after identity initialization, the MAC with
        /// colons removed or else the serial. Example: MAC "00:11:22:33:44:55" gives
        /// "001122334455".
        /// </summary>
        private string GetLensDeviceId()
        {
            if (string.IsNullOrWhiteSpace(LensDeviceId) && DeviceType == DeviceType.IPCamera && !string.IsNullOrWhiteSpace(SerialNumber))
            {
                return SerialNumber;
            }

            if (string.IsNullOrWhiteSpace(LensDeviceId) && !string.IsNullOrWhiteSpace(provisioningDeviceId))
            {
                return provisioningDeviceId;
            }

            if (string.IsNullOrWhiteSpace(LensDeviceId) && identityInitialized)
            {
                return !string.IsNullOrEmpty(MacAddress) ? MacAddress.Replace(":", "") : SerialNumber;
            }

            return LensDeviceId;
        }

        /// <summary>
        /// The flag is set before the lookup so that the MAC and serial fallbacks in
        /// GetLensDeviceId apply on this call.
        /// </summary>
        private void InitializeLensDeviceId()
        {
            identityInitialized = true;
            LensDeviceId = GetLensDeviceId();
        }

        /// <summary>
        /// For Genesys the reported Pid is reduced by one, otherwise it is used as reported.
        /// Example: a Genesys notification with Pid 258 stores 257. IsNotificationForThisDevice
        /// relies on this offset when matching Genesys notifications.
        /// </summary>
        private void AdjustPidForDfu(DeviceNotificationData data)
        {
            Pid = data.DfuProtocol == DeviceDfuProtocol.Genesys ? data.Pid - 1 : data.Pid;
        }

        /// <summary>
        /// Returns null for settings cached as unsupported, for a new SettingNotSupportedException,
        /// which is then cached, and for any other failure, which is logged as an error.
        /// Cancellation is also caught by the general handler and returns null.
        /// </summary>
        [SuppressMessage("Usage", "VSTHRD012:Provide JoinableTaskFactory where allowed", Justification = "Unit test mocking issues")]
        private async Task<Setting?> GetSettingOrNullAsync(
            string settingName,
            CancellationToken cancellationToken)
        {
            lock (unsupportedSettingsLock)
            {
                if (unsupportedSettings.Contains(settingName))
                {
                    return null;
                }
            }

            try
            {
                var value = await GetSettingAsync(settingName, cancellationToken);
                logger.LogDebug("[{LogDeviceId:l}] Read {SettingName} setting value of {Value}", logDeviceId, settingName, value?.ToString());
                return value;
            }
            catch (SettingNotSupportedException)
            {
                lock (unsupportedSettingsLock)
                {
                    unsupportedSettings.Add(settingName);
                }
                logger.LogDebug("[{LogDeviceId:l}] Setting {SettingName} not supported", logDeviceId, settingName);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to read {SettingName} setting", logDeviceId, settingName);
                return null;
            }
        }

        /// <summary>
        /// Prefers ValueString, then the string form of Value, then empty. A missing, unsupported
        /// or failed setting therefore looks the same as one with an empty value.
        /// </summary>
        private async Task<string> GetSettingValueAsStringAsync(
            string settingName,
            CancellationToken cancellationToken)
        {
            var setting = await GetSettingOrNullAsync(settingName, cancellationToken);
            return setting?.ValueString ?? setting?.Value?.ToString() ?? string.Empty;
        }

        [SuppressMessage("Usage", "VSTHRD012:Provide JoinableTaskFactory where allowed", Justification = "Unit test mocking issues")]
        private async Task SetFirmwareVersionSettingAsync(string busDeviceId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Update the firmware version setting with the proper data
                await settingsProvider.SetSettingAsync(new DeviceSettingRequestData
                {
                    DeviceType = DeviceType,
                    Path = busDeviceId,
                    SettingName = "Firmware Version",
                    SettingValue = FirmwareVersion,
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to set firmware version setting", logDeviceId);
            }
        }


        [SuppressMessage("Usage", "VSTHRD012:Provide JoinableTaskFactory where allowed", Justification = "Unit test mocking issues")]
        // Earbud peer connection settings value order:
        // JSON array order: "value_compound": [{"name": "Primary Device", "value_bool": true},{"name": "Status", "value_enum": "Connected"}]
        // Name: "Primary Device": The "Primary Device" setting with "Name" as "Primary Device" and its value as "valueObj" is used to determine the primary device.
        // Name: "Status": The "Status" setting with "Name" as "Status" and its value as "valueEnum" is used to determine the connection status of the peer device.
        private async Task<EarbudPeerConnectionStatus> GetEarbudPeerConnectionStatusValueAsync(string settingName, EarbudSide side)
        {
            var setting = await GetSettingOrNullAsync(settingName, cancellationTokenSource.Token);
            // A missing setting, an empty compound, or a compound lacking either named entry all
            // give a non-primary result with an empty status. A null boolean also counts as not
            // primary.
            if (setting?.ValueCompound == null || setting.ValueCompound.Count == 0)
            {
                return new EarbudPeerConnectionStatus { IsPrimaryDevice = false, Status = string.Empty, EarbudSide = side };
            }

            var primarySetting = setting.ValueCompound
                .FirstOrDefault(value => value.Name == PrimaryDevicePropertyName);

            var statusSetting = setting.ValueCompound
                .FirstOrDefault(value => value.Name == StatusPropertyName);
            if (primarySetting is not null && statusSetting is not null)
            {
                bool isPrimary = primarySetting.ValueBool ?? false;
                return new EarbudPeerConnectionStatus { IsPrimaryDevice = isPrimary, Status = statusSetting.ValueEnum ?? "", EarbudSide = side };
            }

            return new EarbudPeerConnectionStatus { IsPrimaryDevice = false, Status = string.Empty, EarbudSide = side };
        }

        /// <summary>
        /// Maps Bluetooth and IP directly. Every other connection becomes "auth" when its bus path
        /// starts with the auth prefix, and "USB" otherwise.
        /// </summary>
        private string GetConnectionProtocol(DeviceNotificationData data)
        {
            return data.Connection == DeviceConnection.Bluetooth ? "Bluetooth"
                    : data.Connection == DeviceConnection.IP ? "IP"
                    : (data.BusDeviceId.StartsWith(AuthPathIdentifier) ? "auth" : "USB");
        }

        /// <summary>
        /// Stores the connection under its type, replacing any earlier connection of that type,
        /// then recomputes the primary connection and Pid. ParentDeviceId is derived only when none
        /// is set yet. The call-control flag only accumulates here, and the third-party flag is
        /// judged from the first entry of connectionDetails.
        /// </summary>
        private void AddConnection(DeviceNotificationData data)
        {
            var connectionType = GetConnectionProtocol(data);

            if (!string.IsNullOrEmpty(connectionType))
            {
                logger.LogDebug("[{LogDeviceId:l}] Adding {Type} connection of {BusDeviceId}", logDeviceId, connectionType, data.BusDeviceId);
                Connections[connectionType] = new Connection(data);
                UpdateConnectionProperties();
            }
            if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && string.IsNullOrEmpty(ParentDeviceId))
            {
                parentBusDeviceId = data.ParentBusDeviceId;
                ParentDeviceId = IdGenerator.Generate(new DeviceInfo
                {
                    Vid = data.ParentVid,
                    Pid = data.ParentPid,
                    ConnectionType = data.ParentConnection,
                    SerialNumber = data.ParentSerialNumber,
                    DeviceType = data.DeviceType
                });
            }
            // Once true, this stays true until RemoveConnection loses the USB connection or Adjust
            // overwrites it from a notification.
            IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;
            isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" || connectionDetails[0].HandledBy == "Unknown";
            LogConnectionStatus();
        }

        /// <summary>
        /// A known bus path refreshes its connection in place. An unknown path is added only if no
        /// connection of that type exists, so a second path of an existing type is ignored here.
        /// Exceptions are logged and swallowed, and UpdateAsync still runs afterwards.
        /// </summary>
        private void UpdateConnection(DeviceNotificationData data)
        {
            try
            {
                var connectionType = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;
                if (!string.IsNullOrEmpty(connectionType))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Updating {Type} connection of {BusDeviceId}", logDeviceId, connectionType, data.BusDeviceId);
                    Connections[connectionType] = new Connection(data);
                    UpdateConnectionProperties();
                    IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl || IsAbleToBePrimaryForCallControl;
                    isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" || connectionDetails[0].HandledBy == "Unknown";
                    LogConnectionStatus();
                }
                else
                {
                    var newConnectionType = GetConnectionProtocol(data);
                    if (!string.IsNullOrEmpty(newConnectionType))
                    {
                        if (!Connections.ContainsKey(newConnectionType))
                        {
                            AddConnection(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to update connection of {BusDeviceId}", logDeviceId, data.BusDeviceId);
            }
        }

        /// <summary>
        /// Removes the connection matching the bus path, if any, and re-derives the primary
        /// connection. Losing USB clears the call-control flag, and clears the parent ids when the
        /// notification names a parent. When no connections remain, State becomes Unknown.
        /// </summary>
        private void RemoveConnection(DeviceNotificationData data)
        {
            var connectionType = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;
            if (connectionType != null && Connections.TryRemove(connectionType, out var connection))
            {
                logger.LogDebug("[{LogDeviceId:l}] Removed {BusDeviceId} connection of {Device}", logDeviceId, connection.BusDeviceId, ProductName);
                UpdateConnectionProperties();
            }

            if (!Connections.ContainsKey("USB"))
            {
                IsAbleToBePrimaryForCallControl = false;
                if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
                {
                    ParentDeviceId = string.Empty;
                    parentBusDeviceId = string.Empty;
                }
            }

            if (Connections.IsEmpty)
            {
                State = DeviceState.Unknown;
            }

            LogConnectionStatus();
        }

        /// <summary>
        /// Picks the primary connection by priority (Bluetooth, USB, any other), rebuilds the
        /// details list, and copies the primary connection's Pid. With no connections, Pid keeps
        /// its last value.
        /// </summary>
        private void UpdateConnectionProperties()
        {
            primaryConnection = Connections.TryGetValue("Bluetooth", out Connection? btConnection)
                ? btConnection
                : (Connections.TryGetValue("USB", out Connection? usbConnection)
                    ? usbConnection
                    : (!Connections.IsEmpty ? Connections.First().Value : null));
            connectionDetails =
            [
                .. Connections.Select(c => new ConnectionDetails { Type = c.Value.Type, HandledBy = c.Value.HandledBy }).ToArray()
            ];
            if (primaryConnection != null)
            {
                Pid = primaryConnection.Pid;
            }
        }

        /// <summary>
        /// Skips building the joined string when Debug logging is off.
        /// </summary>
        private void LogConnectionStatus()
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            var messages = string.Join(", ", Connections.Select(c => $"{c.Key}: {c.Value}"));
            logger.LogDebug("[{LogDeviceId:l}] Connections: {Connections}", logDeviceId, messages);
        }

        public async Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken)
        {
            // Sent over the primary connection only, even when the device has several connections.
            await deviceOperations.SendCallControlRequestSetPrimaryDeviceAsync(PrimaryConnectionBusDeviceId!, cancellationToken);
        }
        public void Reboot()
        {
           deviceOperations.Reboot(PrimaryConnectionBusDeviceId!);
        }
        public void Reset()
        {
           deviceOperations.Reset(PrimaryConnectionBusDeviceId!);
        }
        /// <summary>
        /// Marks DFU as running before anything else, so attach and detach suppression starts at
        /// once. A device already in DfuMode needs nothing more. Non-PolyBus protocols switch State
        /// to DfuMode directly. PolyBus sends a prepare request on every connection and then waits
        /// for the library's state notification. If sending fails, State returns to Online and the
        /// exception is rethrown.
        /// </summary>
        public void PrepareForDfu()
        {
            DfuExecutorState = DfuRunningState.Running;

            if (State == DeviceState.DfuMode)
            {
                logger.LogDebug("[{DeviceId}] Device already in DFU mode, no PrepareForDfu needed", DeviceId);
                return;
            }

            if (DfuProtocol != DeviceDfuProtocol.PolyBus)
            {
                logger.LogInformation("[{DeviceId}] DFU protocol is {DfuProtocol}, directly transitioning to DFU mode without native library call",
                    DeviceId, DfuProtocol);
                State = DeviceState.DfuMode;
                return;
            }

            logger.LogInformation("[{DeviceId}] DFU protocol is {DfuProtocol}, sending prepareForDfu request to native library (PolyBus) for {ConnectionCount} connection(s)",
                DeviceId, DfuProtocol, Connections.Count);

            try
            {
                foreach (var connection in Connections)
                {
                    logger.LogDebug("[{DeviceId}] Sending prepareForDfu request to PolyBus for device path: {DevicePath}", DeviceId, connection.Value.BusDeviceId);
                    deviceOperations.PrepareForDfu(connection.Value.BusDeviceId);
                    logger.LogDebug("[{DeviceId}] Successfully sent prepareForDfu request to PolyBus for device path: {DevicePath}. Waiting for device state change notification from native library.",
                        DeviceId, connection.Value.BusDeviceId);
                }
                logger.LogInformation("[{DeviceId}] All prepareForDfu requests sent to PolyBus. Device should now transition to DFU mode and send state change notification.", DeviceId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{DeviceId}] Failed to send prepareForDfu request to PolyBus. Setting device state back to Online.", DeviceId);
                State = DeviceState.Online;

                throw;
            }
        }

        /// <summary>
        /// Only moves State to PreparingForDFU; it does not change DfuExecutorState.
        /// </summary>
        public void PrepareBeforeDfu()
        {
            State = DeviceState.PreparingForDFU;
        }

        /// <summary>
        /// Always marks DFU as not running, but releases only a device in DfuMode. PolyBus sends a
        /// release on every connection, and a multi-connected device first drops to Unknown.
        /// Genesys goes to Updating, and every other protocol goes back to Online.
        /// </summary>
        public void ReleaseFromDfu()
        {
            DfuExecutorState = DfuRunningState.NotRunning;
            if (State != DeviceState.DfuMode)
            {
                return;
            }

            if (DfuProtocol == DeviceDfuProtocol.PolyBus)
            {
                if (IsMultiConnected)
                {
                    State = DeviceState.Unknown;
                }
                foreach (var connection in Connections)
                {
                    deviceOperations.ReleaseFromDfu(connection.Value.BusDeviceId);
                }
            }
            else
            {
                if (DfuProtocol == DeviceDfuProtocol.Genesys)
                {
                    State = DeviceState.Updating;
                }
                else
                {
                    State = DeviceState.Online;
                }
            }
        }

        /// <summary>
        /// Matches only the primary connection path, so events from a secondary connection's path
        /// are ignored. An empty path never matches.
        /// </summary>
        private bool IsEventForThisDevice(string? deviceId)
        {
            return !string.IsNullOrWhiteSpace(PrimaryConnectionBusDeviceId) &&
                !string.IsNullOrWhiteSpace(deviceId) &&
                PrimaryConnectionBusDeviceId == deviceId;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Idempotent through the disposed flag. Cancelling before disposing the token source ends
        /// pending reads, retry delays and background tasks that use its token.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();

                deviceEnumeration.Attached -= OnAttached;
                deviceEnumeration.Detached -= OnDetached;
                deviceEvents.Updated -= OnUpdated;
                deviceEvents.SystemEvent -= OnDeviceSystemEvent;
                deviceEvents.DeviceManagedDFUStatusChanged -= OnDFUStatusChanged;
                settingsProvider.SettingChanged -= OnSettingChanged;
                settingsProvider.Dispose();
            }

            disposed = true;
        }

        /// <summary>
        /// Online and Faulted are the only states in which a MAC address read is attempted.
        /// </summary>
        private bool IsProcessableState()
        {
            return State is DeviceState.Online or DeviceState.Faulted;
        }

        /// <summary>
        /// MAC reads are allowed for IP and AUTHHost connections, and for IP cameras on any
        /// connection.
        /// </summary>
        private static bool CanGetMacAddress(DeviceConnection deviceConnection, DeviceType deviceType)
        {
            return deviceConnection is DeviceConnection.IP or DeviceConnection.AUTHHost || deviceType is DeviceType.IPCamera;
        }

        /// <summary>
        /// Both name settings are read in parallel. A non-blank custom name wins over the general
        /// device name. The result is empty rather than null when neither is set.
        /// </summary>
        private async Task<string?> GetCustomDeviceName()
        {
            var getCustomNameSettingTask = GetSettingValueAsStringAsync("Custom Name", cancellationTokenSource.Token);
            var getGeneralDeviceNameSettingTask = GetSettingValueAsStringAsync("General Device Name", cancellationTokenSource.Token);

            await Task.WhenAll(getCustomNameSettingTask, getGeneralDeviceNameSettingTask);

            return !string.IsNullOrWhiteSpace(getCustomNameSettingTask.Result) ? getCustomNameSettingTask.Result : getGeneralDeviceNameSettingTask.Result;
        }

        /// <summary>
        /// Runs the catalog fetch, the custom-name read and firmware verification concurrently.
        /// Only the catalog fetch has the 5-second timeout. If any of the three fails, WhenAll
        /// throws, the error is logged, and no names, URLs or images change. Catalog data then
        /// fills product details and raises Updated, and a DeviceUpdatedFromProductCatalog message
        /// is published.
        /// </summary>
        private async Task UpdateDeviceDetailsFromProductCatalogAsync()
        {
            try
            {
                using var cancellation = new CancellationTokenSource();
                // The lookup needs both a product id and a non-zero Pid; otherwise nothing is
                // fetched and no event is raised.
                if (string.IsNullOrWhiteSpace(LensProductId) || Pid == 0)
                {
                    // we don't have the data we need for a cloud lookup
                    return;
                }
                cancellation.CancelAfter(TimeSpan.FromSeconds(5));

                var getDeviceCatalogDataTask = hardwareProductDataProvider.GetDataAsync(LensProductId, cancellation.Token);
                var getCustomNameTask = GetCustomDeviceName();
                var verifyFirmwareVersionTask = VerifyFirmwareVersionAsync();

                await Task.WhenAll(
                    getDeviceCatalogDataTask,
                    getCustomNameTask,
                    verifyFirmwareVersionTask);
                logger.LogDebug("[{LogDeviceId:l}] Adjusted firmware version to {FirmwareVersion}", logDeviceId, FirmwareVersion);
                var deviceCustomName = getCustomNameTask.Result;
                var hasDeviceCustomName = !string.IsNullOrEmpty(deviceCustomName);
                // Example: a Camera with no custom name keeps its device name. A LegacyHeadset
                // that was never renamed takes the catalog name even when the device reports a
                // custom name.
                var preserveProductNameFromDevice = hasDeviceCustomName || DeviceType is DeviceType.Camera;
                var shouldUseCatalogProductNameIfNoRename = !HasBeenRenamed && DeviceType is DeviceType.LegacyHeadset;
                if (hasDeviceCustomName)
                {
                    // Trailing or leading NUL characters from the device are stripped before the
                    // name is shown.
                    ProductName = deviceCustomName!.Trim('\0');
                }

                var deviceCatalogData = getDeviceCatalogDataTask.Result;
                if (deviceCatalogData == null)
                {
                    // Without catalog data, Updated is still raised so that a new custom name or
                    // verified firmware version reaches listeners.
                    if (preserveProductNameFromDevice || verifyFirmwareVersionTask.IsCompletedSuccessfully)
                    {
                        Updated?.Invoke(this);
                    }
                    return;
                }

                if (!preserveProductNameFromDevice || shouldUseCatalogProductNameIfNoRename)
                {
                    ProductName = deviceCatalogData.ProductName;
                }

                ProductQuickStartUrl = deviceCatalogData.QuickStartUrl ?? string.Empty;
                ProductUserGuideUrl = deviceCatalogData.UserGuideUrl ?? string.Empty;
                ProductImages = deviceCatalogData.ProductImages;
                HardwareModel = deviceCatalogData.HardwareModel;
                SupportData = deviceCatalogData.SupportData;
                // SystemName falls back to the final ProductName only when it is still empty.
                if (string.IsNullOrEmpty(SystemName))
                {
                    SystemName = ProductName;
                }

                Updated?.Invoke(this);

                // The match flag is read for the current DeviceId, and is false if no query result
                // was recorded for it.
                subscription.Publish(new DeviceUpdatedFromProductCatalog
                {
                    DidMatchFirmwareVersionToCloud = MatchedFirmwareDetails.TryGetValue(DeviceId, out var didMatchFirmware) && didMatchFirmware,
                    DeviceId = DeviceId,
                    FirmwareVersion = FirmwareVersion,
                    Pid = LensProductId,
                    DeviceData = Properties,
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to update device details from product catalog", logDeviceId);
            }
        }

        /// <summary>
        /// Order matters. The connection must exist before UpdateAsync so the primary path is
        /// known. Dock settings must be read before UpdateAsync, which uses the TAA flag.
        /// UpdateAsync must produce DeviceId before the historical lookup. Activation and
        /// background catalog work start only if the device ends up Active.
        /// </summary>
        public async Task AttachAsync(DeviceNotificationData data, IReadOnlyDictionary<string, IDevice>? idToHistoricalDevice = null)
        {
            AddConnection(data);
            parentBusDeviceId = data.ParentBusDeviceId;
            Address = data.Address;
            HeadsetPid = data.HeadsetPid;
            IsLanguageChangeForbidden = data.IsLanguageChangeForbidden;
            HasChargeCase = data.HasChargeCase;
            RecoveryArchivePath = data.RecoveryArchivePath;
            DeviceEncryption = data.DeviceEncryption;

            // library sends Name in notification data, if present use it
            // to avoid a setting poll to update the product name
            ProductName = !string.IsNullOrWhiteSpace(data.Name) ? data.Name : LoadTextProperty(DeviceProperty.Name) ?? string.Empty;
            SystemName = ProductName;
            // Only devices handled by the docks handler get a provisioning id and a TAA flag read
            // from settings. For all others the id is empty and the flag is null.
            var isHandledByHpDocks = data.HandledBy == "HPDocks";
            provisioningDeviceId = isHandledByHpDocks ? await GetSettingValueAsStringAsync("Provisioning Device Id", cancellationTokenSource.Token) : string.Empty;
            // TAA compliance is true only when the Query SKU setting equals "Taa", ignoring case.
            taaCompliant = isHandledByHpDocks ? string.Equals(await GetSettingValueAsStringAsync("Query SKU", cancellationTokenSource.Token), "Taa", StringComparison.OrdinalIgnoreCase): (bool?)null;

            await UpdateAsync(data);

            // The historical record is looked up by the DeviceId that UpdateAsync just generated.
            // A changed id means no history is found.
            var historicalDevice = idToHistoricalDevice?.GetValueOrDefault(DeviceId);
            InitializePersistentIdentity(historicalDevice, data.Connection);

            // Without a historical record, the renamed flag is reset, so name handling in the
            // catalog update treats the device as never renamed.
            HasBeenRenamed = historicalDevice is not null && historicalDevice.Properties.HasBeenRenamed;

            if (!Active)
            {
                return;
            }

            _ = SetFirmwareVersionSettingAsync(data.BusDeviceId, cancellationTokenSource.Token);

            Activated?.Invoke(this);

            _ = UpdateDeviceDetailsFromProductCatalogAsync();
        }

        public IDevice Historicize()
        {
            // Uses the current Properties snapshot, so every device read it performs happens now.
            return new HistoricalDevice(Properties, includeAllDevices);
        }

        /// <summary>
        /// Events for other devices are ignored. An event for this device with an unrecognized type
        /// throws back into the event source's raise call.
        /// </summary>
        private void OnDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
        {
            // Do not check against the Bus Device ID, but the current "Device ID" (i.e. the primary connection path - for multi-connection scenarios)
            if (!IsEventForThisDevice(deviceStatusChangeEvent.DeviceId))
            {
                return;
            }

            if (deviceStatusChangeEvent?.Notification?.Type == PeripheralStatusChangeEventType)
            {
                OnPeripheralStatusChangeEvent(deviceStatusChangeEvent);
            }
            else
            {
                throw new Exception("Received unrecognized SystemEvent notification of type: " + deviceStatusChangeEvent?.Notification?.Type + ".");
            }
        }

        /// <summary>
        /// Only JsonDocument payloads are handled. Other payloads, or ones that deserialize to
        /// null, are ignored. LensDeviceId is sent as both the device id and the MAC.
        /// </summary>
        private void OnPeripheralStatusChangeEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
        {
            if(deviceStatusChangeEvent?.Notification?.Event?.EventData is not JsonDocument eventData)
            {
                return;
            }
            // Testing will require the DeviceAttachedPeripheral type to not be abstract.
            var peripheral = JsonSerializer.Deserialize<DeviceAttachedPeripheral>(eventData);
            if (peripheral is null)
            {
                return;
            }


            subscription.Publish(new DeviceAttachedPeripheralsChanged
            {
                DeviceId = LensDeviceId,
                Mac = LensDeviceId,
                NewDevices = [peripheral],
            });
        }

        /// <summary>
        /// Forwards DFU progress for the primary connection path only. Unknown states are dropped,
        /// and a missing version or success flag defaults to empty and false.
        /// </summary>
        private void OnDFUStatusChanged(BusFirmwareUpdateNotification firmwareUpdateEvent)
        {
            if (!IsEventForThisDevice(firmwareUpdateEvent.DeviceId))
            {
                return;
            }
            var updateState = firmwareUpdateEvent.Notification?.State ?? DeviceDFUState.Unknown;
            // The native lib sometimes sends us an unknown state, this doesn't
            // tell us anything and would only clutter things up.
            if (updateState == DeviceDFUState.Unknown)
            {
                logger.LogDebug("[{LogDeviceId:l}] Unknown firmware update event for device, ignoring.", logDeviceId);
                return;
            }
            var message = new DeviceManagedDFUStatus
            {
                State = updateState,
                Version = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Version ?? string.Empty,
                Success = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Success ?? false
            };
            DeviceManagedDFUStatusChanged?.Invoke(this, message);
        }

        /// <summary>
        /// Returns false only when the notification is not for this device. Every path after that
        /// returns true, including suppressed ones.
        /// </summary>
        private bool OnAttached(DeviceNotificationData data)
        {
            // Check if this pnp notification is applicable to this device object
            if (!IsNotificationForThisDevice(data))
                return false;

            // Genesys attaches always go through Adjust, which adds the connection and applies
            // name, address and state, but not the Pid offset. While a Genesys transfer runs,
            // nothing else happens, and no event is raised.
            if (data.DfuProtocol == DeviceDfuProtocol.Genesys)
            {
                // Clear ignore detach suppression if DFU is not running, this is our safeguard
                // against leaving this flag on for an indeterminate amount of time.
                if (DfuRunningState != DfuRunningState.Running)
                {
                    DetachWasBlocked = false;
                }

                // Adjust the product ID. ID needs to be reset regardless of whether DFU is running or not.
                Adjust(data, data.DfuProtocol == DeviceDfuProtocol.Genesys);
                if (DfuRunningState == DfuRunningState.Running)
                {
                    // If an attach/detach is being suppressed due to DFU transfer in progress then
                    // suppress the notification here as well and do not do any device check logic... just leave DFU state alone.
                    logger.LogDebug("[{LogDeviceId:l}] Attach suppressed after connection {Connection} attached, device in DFU mode", logDeviceId, data.BusDeviceId);
                    return true;
                }
            }
            else if (DfuProtocol == DeviceDfuProtocol.PolyBus)
            {
                // The check uses this device's stored protocol rather than the notification's. A
                // running PolyBus transfer swallows the attach without adding the connection.
                if (DfuRunningState == DfuRunningState.Running)
                {
                    return true;
                }
            }

            // Normal path: the connection is added and Updated is raised if the device is active,
            // but Activated is never raised here.
            AddConnection(data);

            WasActiveBeforeDetach = Active;
            if (Active)
            {
                Updated?.Invoke(this);
            }

            return true;
        }

        private bool OnDetached(DeviceNotificationData data)
        {
            // Check if this pnp notification is applicable to this device object

            if (!IsNotificationForThisDevice(data))
                return false;
            // With PolyBus, a detach for a path this device does not own is claimed and ignored.
            // This also covers paths matched only by serial, Pid or address.
            if (DfuProtocol == DeviceDfuProtocol.PolyBus && !Connections.Any(c => c.Value.BusDeviceId == data.BusDeviceId))
            {
                // Only apply PolyBus DFU state change to their own state and ignore the other devices. Because they could not be in the DFU status
                return true;
            }
            // Without a running transfer, the connection is removed first. Entering DfuMode, or
            // still having other connections, keeps the device alive with no Detached event.
            if (DfuRunningState != DfuRunningState.Running)
            {
                RemoveConnection(data);
                if (State == DeviceState.DfuMode)
                {
                    // If detach is being suppressed due to entering DFU mode then 
                    // suppress this notification and do not do any device check logic...
                    logger.LogDebug("[{LogDeviceId:l}] Detach suppressed after connection {Connection} detached, device in DFU mode", logDeviceId, data.BusDeviceId);
                    return true;
                }
                if (!Connections.IsEmpty)
                {
                    Updated?.Invoke(this);
                    logger.LogDebug("[{LogDeviceId:l}] Detach of connection {Connection} applied, {ConnectionCount:l} connections remaining", logDeviceId, data.BusDeviceId, Connections.Count);
                    return true;
                }
            }
            // Reached when the last connection is gone or a transfer is running. Detach adopts the
            // notification's state and resets the earbud states.
            Detach(data);
            // During a running Bladerunner or Genesys transfer the device is marked detached
            // internally, but listeners are not told, so the transfer can continue through
            // re-enumeration.
            if (DfuRunningState == DfuRunningState.Running && data.DfuProtocol is DeviceDfuProtocol.Bladerunner or DeviceDfuProtocol.Genesys)
            {
                DetachWasBlocked = true;
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Detach partially suppressed after connection {Connection} detached, DFU is running", logDeviceId, data.BusDeviceId);
                }
                return true;
            }
            Detached?.Invoke(this);
            logger.LogDebug("[{LogDeviceId:l}] Detached", logDeviceId);
            return true;
        }

        /// <summary>
        /// Re-applies identity details from a re-enumeration. Only the primary path may change
        /// State. ProductName and SystemName take the notification's name as given, even if it is
        /// empty.
        /// </summary>
        private void Adjust(DeviceNotificationData data, bool ignorePidUpdate)
        {
            AddConnection(data);
            if (PrimaryConnectionBusDeviceId == data.BusDeviceId)
            {
                // Only adjust state of primary device found in connections
                // ... which could be that of the secondary port connection.
                State = data.State;
            }
            Address = data.Address;
            DfuProtocol = data.DfuProtocol;
            parentBusDeviceId = data.ParentBusDeviceId;
            ProductName = data.Name;
            SystemName = data.Name;
            IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;
            if (!ignorePidUpdate)
            {
                AdjustPidForDfu(data);
            }
        }

        /// <summary>
        /// State comes from the notification. Known earbud states reset to Unknown, and that is
        /// pushed to the peer record. A Genesys detach also clears the stored protocol, so the next
        /// attach sets it again.
        /// </summary>
        private void Detach(DeviceNotificationData data)
        {
            State = data.State;
            if (MultiComponentState != null)
            {
                MultiComponentState = new MultiComponentState
                {
                    LeftEarbud = DeviceState.Unknown,
                    RightEarbud = DeviceState.Unknown,
                };
                // Also update peer device state when earbuds detach
                UpdatePeerDeviceState();
            }
            if (data.DfuProtocol == DeviceDfuProtocol.Genesys)
            {
                DfuProtocol = DeviceDfuProtocol.Unknown;
            }
        }

        public void StuckInDfu()
        {
            // Check if the state still needs updating, maybe another notification
            // fixed it (most likely PnP notification).
            if (State == DeviceState.DfuMode)
            {
                // Moves a device that is still in DfuMode to Updating; any other state is left as
                // it is.
                State = DeviceState.Updating;
            }
        }

        public void StuckInDfuRecoveredToDfu()
        {
            // Check if the state still needs updating, maybe another notification
            // fixed it (most likely PnP notification).
            if (State == DeviceState.Updating)
            {
                // The reverse of StuckInDfu: moves a device that is still Updating back to
                // DfuMode.
                State = DeviceState.DfuMode;
            }
        }

        // Check to see if this Notification is meant for this device
        private bool IsNotificationForThisDevice(DeviceNotificationData data)
        {
            // Check that the busDeviceIDs of all the connections match
            var connectionMatch = Connections.Any(c => c.Value.BusDeviceId == data.BusDeviceId);
            // A notification from any path already in Connections belongs to this device, whatever
            // its other fields say.
            if (connectionMatch)
            {
                return true;
            }

            // Genesys changes the reported Pid during transfer. A match needs the Pid one off in
            // either direction plus the address or serial. Example: stored Pid 256 accepts a
            // notification with Pid 257 and the same address; a notification with Pid 255 needs
            // both the same serial and the same address. Empty values are compared directly here.
            if (data.DfuProtocol == DeviceDfuProtocol.Genesys)
            {
                // The method of DFU we use means that the product id changes during DFU from the
                // expected value. However, we can determine whether this is the
                // product we're expecting from the other items of data. The other option
                // is to look up the data in the database, but that would mean caching
                // the data indefinitely.
                if (Pid == data.Pid - 1 && Address == data.Address ||
                    Pid == data.Pid - 1 && SerialNumber == data.SerialNumber ||
                    Pid == data.Pid + 1 && SerialNumber == data.SerialNumber && Address == data.Address)
                {
                    return true;
                }
            }
            else
            {
                // The typical usage of this is to match on vid/pid/serialnumber,
                // however, with also address. Sometimes serial number isn't available
                // so instead address can be used, but vid and pid are always used.
                if (Pid == data.Pid &&
                    NonEmptyAndEqual(SerialNumber, data.SerialNumber) ||
                    Pid == data.Pid &&
                    NonEmptyAndEqual(Address, data.Address) ||
                    IsPolyVid(data.Vid) &&
                    NonEmptyAndEqual(SerialNumber, data.SerialNumber))
                {
                    // Non-Genesys matches need the same Pid with a non-blank equal serial or
                    // address. For the two vendor ids in IsPolyVid, an equal serial alone is
                    // enough.
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Blank values never match, so two devices that both lack a serial number are not treated
        /// as the same device.
        /// </summary>
        private static bool NonEmptyAndEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }
            return first == second;
        }

        /// <summary>
        /// For these two vendor ids, IsNotificationForThisDevice accepts a serial match alone, even
        /// when Pid differs.
        /// </summary>
        private static bool IsPolyVid(int vid)
        {
            return vid is 0x47F or 0x95F;
        }

        public async Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken)
        {
            // Uses DeviceId rather than a bus path as the key for the provider.
            await settingsProvider.UpdatePossibleValuesAsync(DeviceId, settingName, possibleValues, cancellationToken);
        }

        public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
        {
            await settingsProvider.UpdateStatusesForDisablingSettingsAsync(statuses);
        }

        /// <summary>
        /// Retries only when a MAC read is allowed, retries are configured, and neither MAC nor
        /// lens id is known yet. Delays double each time. Example: base 500 ms with three retries
        /// waits 500, 1000, then 2000 ms, stopping early once a MAC appears. Updated is raised
        /// after the lens id is set. Cancellation skips lens id initialization.
        /// </summary>
        private async Task InitializeMacAddressWithRetriesAsync(DeviceConnection deviceConnection)
        {
            try
            {
                // We can delay retries here for some device types as they won't have a MAC address
                if (CanGetMacAddress(deviceConnection, DeviceType) && lensDeviceIdRetryMax > 0 && string.IsNullOrWhiteSpace(MacAddress) &&
                string.IsNullOrWhiteSpace(LensDeviceId))
                {
                    MacAddress = await GetMacAddressAsync(deviceConnection);

                    for (var retryCount = 0; retryCount < lensDeviceIdRetryMax && string.IsNullOrWhiteSpace(MacAddress); retryCount++)
                    {
                        var retryInterval = (int)Math.Pow(2, retryCount) * lensDeviceIdRetryInitialDelayMs;

                        await Task.Delay(retryInterval, cancellationTokenSource.Token);
                        MacAddress = await GetMacAddressAsync(deviceConnection);
                    }

                    InitializeLensDeviceId();

                    Updated?.Invoke(this);
                }
                else
                {
                    InitializeLensDeviceId();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{LogDeviceId:l}] Failed to initialize MAC address with retries", logDeviceId);
            }
        }

        /// <summary>
        /// A historical lens id is reused as is. Otherwise a historical MAC is reused, and the lens
        /// id is then derived from it. With no historical record, MAC discovery runs in the
        /// background and initializes the lens id when done.
        /// </summary>
        public void InitializePersistentIdentity(IDevice? historicalDevice, DeviceConnection connection)
        {
            if (historicalDevice?.Properties is null)
            {
                _ = InitializeMacAddressWithRetriesAsync(connection);
                return;
            }

            if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.LensDeviceId))
            {
                LensDeviceId = historicalDevice.Properties.LensDeviceId;
            }
            else if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.MacAddress))
            {
                MacAddress = historicalDevice.Properties.MacAddress;
            }

            InitializeLensDeviceId();
        }
    }
}
