/*
 * Connects the device library and the devices repository to the event bus. Callbacks from both are
 * hooked in InitializeAsync and unhooked in Shutdown, and they become published events for attach,
 * detach, update, setting changes, DFU status and call control. Request events bound in the
 * constructor look up the attached device by ID and act on it. InitializeAsync hands
 * LoadDeviceLibraryAsync to the task tracker, which initializes the library, announces the
 * ValnenexBus version and then awaits the library's notification loop; the volatile flag it sets
 * gates re-enumeration after sleep. Per-device locked settings live in a concurrent dictionary:
 * bus requests cannot change them, and they are rewritten after a Factory Reset read. Many
 * handlers catch and log their own failures and publish a failure event instead of rethrowing.
 */
namespace LensControlService.Devices;

using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Events.Devices;
using LensControlService.Events.Devices.Settings;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;
using DeviceSettingUpdated = LensControlService.Events.Devices.Settings.DeviceSettingUpdated;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

/// <summary>Dratavia devices management background service.</summary>
public sealed class DevicesBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Library wrapper that LoadDeviceLibraryAsync initializes and whose notification loop it
    /// awaits. It also raises call-control notifications and receives logging-configuration,
    /// re-enumeration, primary-device and AERS requests.
    /// </summary>
    private readonly IDeviceLibrary deviceLibrary;
    /// <summary>
    /// Source of attached and historical devices. Request handlers fetch devices by ID through it,
    /// and the DFU handler treats an ArgumentException from that lookup as a device that was not
    /// found. Shutdown disposes it after all of its events are unhooked.
    /// </summary>
    private readonly IDevicesRepository devicesRepository;
    /// <summary>
    /// Produces the in-memory zip archive that HandleRequestMIRIVOLogsAsync returns to the
    /// requester.
    /// </summary>
    private readonly ILogFileCompressor logFileCompressor;

    /// <summary>
    /// HandleGetDeviceSettingAsync returns at once for these names, reading and publishing nothing.
    /// They are the two names DeviceNameUpdateSetting can pick, so device names are written through
    /// updates but never read back by single-value requests. The set is built once and only read
    /// afterwards.
    /// </summary>
    private readonly FrozenSet<string> excludedDeviceSettings = new HashSet<string>
    {
        "General Device Name",
        "Custom Name",
    }.ToFrozenSet();

    /// <summary>
    /// Written on the library-loading task and read by the resume handler, which runs on a
    /// different thread. It is true only between a successful Initialize and any later failure
    /// inside LoadDeviceLibraryAsync.
    /// </summary>
    private volatile bool isDeviceLibraryInitialized;

    /// <summary>
    /// Maps a device ID to its locked settings. Stored arrays are never changed in place: every
    /// change builds a new array inside AddOrUpdate, so a reader holding an array (the lock check,
    /// the factory-reset rewrite) always iterates a complete snapshot. A device's entry is removed
    /// when its last lock is released.
    /// </summary>
    private readonly ConcurrentDictionary<string, LockedSetting[]> deviceIdToLockedSetting = new ();

    // DashBoard calls OnSettingChange for all settings whenever a setting changes, like brightness.
    // so this prevents us from getting the same settings over and over again simultaneously.
    private readonly MultipleRequestsLimiter multipleRequestsLimiter = new ();

    /// <summary>Initializes a new instance of the <see cref="DevicesBackgroundService"/> class.</summary>
    /// <param name="logger">Logger.</param>
    /// <param name="eventBus">Event bus.</param>
    /// <param name="deviceLibrary">Device device library.</param>
    /// <param name="devicesRepository">Devices repository.</param>
    /// <param name="logFileCompressor">Log file compressor.</param>
    public DevicesBackgroundService(ILogger<DevicesBackgroundService> logger, IBus eventBus, IDeviceLibrary deviceLibrary, IDevicesRepository devicesRepository, ILogFileCompressor logFileCompressor)
        : base(logger, nameof(DevicesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
    {
        this.logger = logger;
        this.deviceLibrary = deviceLibrary;
        this.devicesRepository = devicesRepository;
        this.logFileCompressor = logFileCompressor;

        // Each request event type is bound to exactly one handler. Handlers that return Task go
        // through RegisterNonBlocking, and handlers that return void go through RegisterBlocking.
        this.subscription.RegisterNonBlocking<DeviceSettingsRequested>(this.HandleGetDeviceSettingsAsync);
        this.subscription.RegisterNonBlocking<DisplayFirmwareUpdateCheckRequested>(this.HandleDisplayFirmwareUpdateCheckAsync);
        this.subscription.RegisterNonBlocking<DisplayFirmwareUpdateExecutionRequested>(this.HandleDisplayFirmwareUpdateRequestAsync);
        this.subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(this.HandleUpdateDeviceSettingAsync);
        this.subscription.RegisterBlocking<DeviceRebootRequested>(this.HandleDeviceRebootRequested);
        this.subscription.RegisterBlocking<DeviceResetRequested>(this.HandleDeviceResetRequested);
        this.subscription.RegisterNonBlocking<DeviceSnapshotRequested>(this.HandleDeviceSnapshotRequestedAsync);
        this.subscription.RegisterNonBlocking<DeviceSettingValueRequested>(this.HandleGetDeviceSettingAsync);
        this.subscription.RegisterBlocking<DeviceLibraryLogRequested>(this.HandleGetLoggingConfiguration);
        this.subscription.RegisterBlocking<DeviceLibrarySetLogRequested>(this.HandleSetLoggingConfiguration);
        this.subscription.RegisterNonBlocking<DfuStatusChanged>(this.HandleDfuStatusChangedAsync);
        this.subscription.RegisterNonBlocking<DeviceListCleanupRequested>(this.HandleRequestDeviceListCleanupAsync);
        this.subscription.RegisterNonBlocking<DeviceRemovalRequested>(this.HandleDeviceRemovalAsync);
        this.subscription.RegisterBlocking<DeviceStuckInDfu>(this.HandleDeviceStuckInDfu);
        this.subscription.RegisterBlocking<SetPrimaryDeviceRequested>(this.HandleSetPrimaryDeviceRequested);
        this.subscription.RegisterBlocking<GetPrimaryDeviceRequested>(this.HandleGetPrimaryDeviceRequested);
        // The AERS settings event lives in the call-control namespace and is forwarded unchanged
        // to the device library by HandleSendAERSSettings.
        this.subscription.RegisterBlocking<Events.Events.CallControl.AERSSettingsReceived>(this.HandleSendAERSSettings);
        this.subscription.RegisterNonBlocking<DeviceStatusUpdate>(this.HandleDeviceStatusUpdateAsync);
        this.subscription.RegisterNonBlocking<Events.DeviceSettingPossibleValuesUpdateRequested>(this.HandleDeviceSettingPossibleValuesUpdateRequestedAsync);
        this.subscription.RegisterBlocking<ClearLockedSettings>(this.HandleClearLockedSettings);
        this.subscription.RegisterBlocking<MachineHasResumedFromSleep>(this.HandleMachineHasResumedFromSleep);
        this.subscription.RegisterNonBlocking<DeviceNameUpdateRequested>(this.HandleDeviceNameUpdateRequestedAsync);
        // CallStateUpdated is published by HandleCallControl from library notifications and is
        // also handled here, so the call-state notifications it publishes are also handled here to
        // record each device's active call.
        this.subscription.RegisterBlocking<CallStateUpdated>(this.HandleCallStateUpdatedForDevice);
        this.subscription.RegisterNonBlocking<RequestMIRIVOLogs>(this.HandleRequestMIRIVOLogsAsync);
    }

    /// <inheritdoc/>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // These event handlers raise events on the device library thread.
        // They should be handled and published quickly.
        this.devicesRepository.DevicesEnumerated += this.HandleDevicesEnumerated;
        this.devicesRepository.DeviceAttached += this.HandleDeviceAttached;
        this.devicesRepository.DeviceUpdated += this.HandleDeviceUpdated;
        this.devicesRepository.DeviceDetached += this.HandleDeviceDetached;
        this.devicesRepository.DeviceManagedDfuStatusChanged += this.HandleDeviceManagedDfuStatusChanged;
        this.devicesRepository.DeviceSettingChanged += this.HandleDeviceSettingChanged;
        this.devicesRepository.HistoricalDeviceRemoved += this.HandleHistoricalDeviceRemoved;
        // Call-control notifications come from the library, not from the repository, and are
        // decoded by HandleCallControl.
        this.deviceLibrary.CallControlEventReceived += this.HandleCallControl;

        // Offload to separate "thread" while Device Library is loaded.
        this.tasksTracker.Add(this.LoadDeviceLibraryAsync(gracefulShutdownToken));

        await Task.CompletedTask; // to remove async.
    }

    /// <inheritdoc/>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Every handler is detached before the repository is disposed, so the disposal cannot
        // raise events into this service.
        this.deviceLibrary.CallControlEventReceived -= this.HandleCallControl;
        this.devicesRepository.DevicesEnumerated -= this.HandleDevicesEnumerated;
        this.devicesRepository.DeviceAttached -= this.HandleDeviceAttached;
        this.devicesRepository.DeviceUpdated -= this.HandleDeviceUpdated;
        this.devicesRepository.DeviceDetached -= this.HandleDeviceDetached;
        this.devicesRepository.DeviceManagedDfuStatusChanged -= this.HandleDeviceManagedDfuStatusChanged;
        this.devicesRepository.DeviceSettingChanged -= this.HandleDeviceSettingChanged;
        this.devicesRepository.HistoricalDeviceRemoved -= this.HandleHistoricalDeviceRemoved;
        this.devicesRepository.Dispose();
    }

    /// <summary>
    /// Deserializes the library's JSON payload as event type T and publishes it. A payload of
    /// literal null deserializes to null and nothing is published. Malformed JSON makes
    /// JsonSerializer throw, and the exception propagates back into the library callback.
    /// </summary>
    private void PublishCallControlEvent<T>(string notificationParams)
        where T : IEvent
    {
        var primaryDeviceUpdatedEvent = JsonSerializer.Deserialize<T>(notificationParams, DefaultJsonOptions.Deserialize);
        if (primaryDeviceUpdatedEvent != null)
        {
            this.subscription.Publish(primaryDeviceUpdatedEvent);
        }
    }

    private void HandleCallControl(BusCallControlCommands notificationName, string notificationParams)
    {
        // Maps each library call-control notification to its bus event type. A notification kind
        // not listed here is dropped without any log entry.
        switch (notificationName)
        {
            case BusCallControlCommands.PrimaryDeviceUpdated:
                this.PublishCallControlEvent<PrimaryDeviceUpdated>(notificationParams);
                break;
            case BusCallControlCommands.TwaEventOccurred:
                this.PublishCallControlEvent<TwaEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.AcousticIncidentOccurred:
                this.PublishCallControlEvent<AcousticIncidentOccurred>(notificationParams);
                break;
            case BusCallControlCommands.CallStateUpdated:
                this.PublishCallControlEvent<CallStateUpdated>(notificationParams);
                break;
            case BusCallControlCommands.LinkQualityEventOccurred:
                this.PublishCallControlEvent<LinkQualityEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.ConversationAnalyticsEventOccurred:
                this.PublishCallControlEvent<ConversationAnalyticsEventOccurred>(notificationParams);
                break;
            case BusCallControlCommands.SoftphoneInCallUpdated:
                this.PublishCallControlEvent<SoftphoneInCallUpdated>(notificationParams);
                break;
        }
    }

    /// <summary>
    /// Matches the event's DeviceId against each attached device's primary-connection and USB bus
    /// IDs, not against the repository device ID. The first match gets its active call ID updated.
    /// With no match, only a warning is logged.
    /// </summary>
    private void HandleCallStateUpdatedForDevice(CallStateUpdated callStateUpdated)
    {
        var busPath = callStateUpdated.DeviceId;

        var device = this.devicesRepository.GetAttachedDevices()
            .FirstOrDefault(d => d.PrimaryConnectionBusDeviceId == busPath || d.UsbConnectionBusDeviceId == busPath);

        if (device is null)
        {
            this.logger.LogWarning("Received CallStateUpdated event for device with bus path {BusPath}, but no attached device was found with matching PrimaryConnectionBusDeviceId or UsbConnectionBusDeviceId.", busPath);
            return;
        }

        var callState = callStateUpdated.Name;

        // CONNECTED, Unknown and both MEET_NOW states clear ActiveCallId, and every other state
        // stores CallId. Example: a CONNECTED event with CallId "c1" leaves ActiveCallId empty,
        // while a later event in a state outside this list carrying "c1" stores "c1".
        if (callState is CallStateName.CONNECTED ||
            callState is CallStateName.Unknown ||
            callState is CallStateName.MEET_NOW_INITIATED
            or CallStateName.MEET_NOW_INITIATED_BY_SLOT_FULL)
        {
            device.ActiveCallId = string.Empty; // This device is part of call, that was not started yet. Most likely a no meet now call that has not entered validator yet.
            return;
        }

        device.ActiveCallId = callStateUpdated.CallId;
    }

    /// <summary>
    /// Called on the library thread for a hot-plugged device and from HandleDevicesEnumerated for
    /// each device found at startup. It publishes DeviceAttached before starting the background
    /// metadata read. Any failure is logged and swallowed, so one bad device cannot break the
    /// library callback or the enumeration loop.
    /// </summary>
    private void HandleDeviceAttached(IAttachedDevice device)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] Attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            this.logger.LogDebug("[{DeviceId}] Attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

            // Notify that the new device is attached
            this.subscription.Publish(new DeviceAttached { Properties = device.Properties });

            // Read initial device settings
            this.StartReadingDeviceSettings(device);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Attaching device failed", device.DeviceId);
        }
    }

    /// <summary>
    /// Called when an already attached device's properties change. It republishes the new
    /// properties and starts a fresh background read of the device's settings metadata.
    /// </summary>
    private void HandleDeviceUpdated(IAttachedDevice device)
    {
        this.logger.LogInformation("[{DeviceId}] Updated \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
        this.logger.LogDebug("[{DeviceId}] Updated {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));
        this.PublishDeviceUpdated(device);
        this.StartReadingDeviceSettings(device);
    }

    /// <summary>
    /// Handles event from the device when DFU status change has been started.
    /// </summary>
    /// <param name="device">Device.</param>
    /// <param name="dfuStatus">DFU status.</param>
    public void HandleDeviceManagedDfuStatusChanged(IAttachedDevice device, DeviceManagedDFUStatus dfuStatus)
    {
        this.logger.LogInformation("[{DeviceId}] device dfu status {DfuStatus}", device.DeviceId, dfuStatus);

        // Only display-manager states are translated. An available update becomes
        // DisplayManagerFirmwareUpdateAvailable, and Installing or Installed become a status event
        // carrying State and Success. Any other state is only logged as a warning. A null Version
        // is sent as an empty string in both events.
        switch (dfuStatus.State)
        {
            case DeviceDFUState.DisplayManagerUpdateAvailable:
                {
                    var firmwareVersion = dfuStatus.Version ?? string.Empty;
                    this.logger.LogDebug("[{LogDeviceId:l}] Firmware update available: {Version}", device.DeviceId, firmwareVersion);

                    this.subscription.Publish(
                        new DisplayManagerFirmwareUpdateAvailable
                        {
                            DeviceId = device.DeviceId,
                            FirmwareVersion = firmwareVersion,
                        });
                    break;
                }
            case DeviceDFUState.DisplayManagerInstalling:
            case DeviceDFUState.DisplayManagerInstalled:
                {
                    this.logger.LogInformation("[{LogDeviceId:l}] Firmware update type {Type}, Success:{Status}.", device.DeviceId, dfuStatus.State, dfuStatus.Success);

                    this.subscription.Publish(
                        new DisplayManagerFirmwareUpdateStatus
                        {
                            DeviceId = device.DeviceId,
                            State = dfuStatus.State,
                            Success = dfuStatus.Success,
                            FirmwareVersion = dfuStatus.Version ?? string.Empty,
                        });
                    break;
                }
            default:
                {
                    this.logger.LogWarning("[{LogDeviceId:l}] Received unrecognized dfu status notification of type: {Type}.", device.DeviceId, dfuStatus.State);
                    break;
                }
        }
    }

    /// <summary>
    /// Handles setting changes from the libraries.
    /// </summary>
    /// <param name="device">Device.</param>
    /// <param name="setting">Setting.</param>
    private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
    {
        // Library-reported changes go out as the same DeviceSettingValueRead event that explicit
        // reads publish, so consumers receive both kinds of value through a single event type.
        this.logger.LogDebug("[{DeviceId}] Setting \"{SettingName}\" changed to \"{Setting}\"", device.DeviceId, setting.Name, setting);

        this.subscription.Publish(new DeviceSettingValueRead { DeviceId = device.DeviceId, Setting = setting });
    }

    /// <summary>
    /// Runs on the library thread when a device goes away. First it drops every entry of the shared
    /// camera-setting cache whose key carries this device ID; the keys are copied into a list so
    /// that TryRemove runs after the Where has finished enumerating. Then it publishes
    /// DeviceDetached. Failures are logged, not rethrown.
    /// </summary>
    private void HandleDeviceDetached(IAttachedDevice device)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] Detached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);

            // Remove camera setting cache entries for this device since it's no longer attached
            DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache
                .Where(x => x.Key.DeviceId == device.DeviceId)
                .Select(x => x.Key)
                .ToList()
                .ForEach(x => DependentCameraSettingConfigBase.DeviceIdSettingNamesMapsCache.TryRemove(x, out _));

            // Notify that the device is detached
            this.subscription.Publish(new DeviceDetached() { Properties = device.Properties });
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Detaching device failed", device.DeviceId);
        }
    }

    /// <summary>
    /// Forwards the repository's removal of a historical device as a bus event that carries only
    /// the device ID.
    /// </summary>
    private void HandleHistoricalDeviceRemoved(IDevice device)
    {
        this.logger.LogInformation("[{DeviceId}] Removed historical device", device.DeviceId);

        this.subscription.Publish(new HistoricalDeviceRemoved { DeviceId = device.DeviceId });
    }

    /// <summary>Handles DFU status changed event.</summary>
    /// <param name="dfuStatusChanged">Event data.</param>
    public async Task HandleDfuStatusChangedAsync(DfuStatusChanged dfuStatusChanged)
    {
        // IDs that ApplicationInfoProvider classifies as software components are ignored before
        // any repository lookup.
        if (this.ShouldSkipSoftwareComponent(dfuStatusChanged.DeviceId))
        {
            return;
        }

        try
        {
            // Throws for an ID that is not attached. An ArgumentException goes to the first catch
            // below; anything else goes to the general catch.
            var device = this.devicesRepository.GetAttachedDevice(dfuStatusChanged.DeviceId);

            // For Scheduled, the order matters. PrepareBeforeDfu runs and an update is published
            // first, then ProcessDfuStatus calls PrepareForDfu. For a non-Bluetooth device this
            // yields two DeviceUpdated events: one here and one after preparation.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Scheduled)
            {
                device.PrepareBeforeDfu();
                this.PublishDeviceUpdated(device);
            }

            var finalized = this.ProcessDfuStatus(device, dfuStatusChanged);

            // An Executing status arriving while the device already reports DfuMode counts as a
            // recovery from being stuck. The device is moved back via StuckInDfuRecoveredToDfu and
            // republished.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Executing && device.State == DeviceState.DfuMode)
            {
                device.StuckInDfuRecoveredToDfu();
                this.PublishDeviceUpdated(device);
            }

            // Every status except Executing ends with an update event, and Bluetooth-protocol
            // devices are skipped here.
            if (dfuStatusChanged.ScheduleStatus != DfuStatus.Executing)
            {
                this.PublishDeviceUpdatedIfNotBluetooth(device);
            }

            // The held-back detach completes only when ProcessDfuStatus reports a terminal release
            // and the repository had blocked this device's detach earlier.
            if (finalized && device.DetachWasBlocked)
            {
                await this.devicesRepository.FinalizeDetachDeviceAsync(device);
            }
        }
        catch (ArgumentException ex)
        {
            // For Scheduled, an unknown device also counts as a failed preparation, so the
            // requester still receives PreparingForDfuFailed tied to its DfuRequestId.
            this.logger.LogError(ex, "[{DeviceId}] Not found during DFU status change", dfuStatusChanged.DeviceId);

            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Scheduled)
            {
                this.HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, dfuStatusChanged.DeviceId, ex);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to handle DFU status change", dfuStatusChanged.DeviceId);
        }
    }

    /// <summary>
    /// Returns true only on the release paths. Succeeded, Canceled and Failed always release.
    /// NotNeeded releases only when FailedToStartStatus is set: NotNeeded with FailedToStartStatus
    /// null returns false and does nothing. Executing and other statuses also return false.
    /// </summary>
    private bool ProcessDfuStatus(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        var deviceDetachFinalized = false;

        switch (dfuStatusChanged.ScheduleStatus)
        {
            case DfuStatus.Scheduled:
                this.HandlePreparingDevice(device, dfuStatusChanged);
                break;
            case DfuStatus.Succeeded:
            case DfuStatus.Canceled:
            case DfuStatus.Failed:
                this.HandleReleasingDevice(device, dfuStatusChanged);
                deviceDetachFinalized = true;
                break;
            case DfuStatus.NotNeeded:
                if (dfuStatusChanged.FailedToStartStatus != null)
                {
                    this.HandleReleasingDevice(device, dfuStatusChanged);
                    deviceDetachFinalized = true;
                }

                break;
        }

        return deviceDetachFinalized;
    }

    /// <summary>
    /// Handles releasing device.
    /// </summary>
    /// <param name="device">Device.</param>
    /// <param name="dfuStatusChanged">Event data.</param>
    private void HandleReleasingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        // Rethrows after logging, so HandleDfuStatusChangedAsync skips its remaining publish and
        // finalize steps and logs the failure again in its general catch.
        try
        {
            device.ReleaseFromDfu();
            this.logger.LogInformation("[{DeviceId}] Released from DFU, switched state back to \"Online\" while awaiting restart", dfuStatusChanged.DeviceId);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to release from DFU", dfuStatusChanged.DeviceId);
            throw;
        }
    }

    /// <summary>Handles preparing for DFU failed.</summary>
    /// <param name="dfuRequestId">DFU request ID.</param>
    /// <param name="deviceId">Device ID.</param>
    /// <param name="ex">Occurred exception.</param>
    private void HandlePreparingDeviceFailed(Guid dfuRequestId, string deviceId, Exception ex)
    {
        // Publishes two events: one keyed by the DFU request ID so that request can be marked
        // failed, and a general ErrorOccurred. ErrorOccurred always carries the CloudConnector
        // source and FailedToDownload code, whatever the cause, and uses the inner exception's
        // message when there is one.
        this.subscription.Publish(new PreparingForDfuFailed { DfuRequestId = dfuRequestId, DeviceId = deviceId });
        this.subscription.Publish(new ErrorOccurred
        {
            Source = ErrorSource.CloudConnector,
            Code = ErrorCode.FailedToDownload,
            Message = ex.InnerException?.Message ?? ex.Message,
        });
    }

    /// <summary>
    /// Handles preparing device.
    /// </summary>
    /// <param name="device">Device.</param>
    /// <param name="dfuStatusChanged">Event data.</param>
    private void HandlePreparingDevice(IAttachedDevice device, DfuStatusChanged dfuStatusChanged)
    {
        this.logger.LogInformation("[{DeviceId}] Starting device preparation for DFU. DfuProtocol: {DfuProtocol}, CurrentState: {CurrentState}, DfuRequestId: {DfuRequestId}",
            dfuStatusChanged.DeviceId, device.DfuProtocol, device.State, dfuStatusChanged.DfuRequestId);

        try
        {
            // When this throws, the failure events are published before the exception is rethrown,
            // so listeners learn of the failure even though the caller stops early.
            device.PrepareForDfu();
            this.logger.LogInformation("[{DeviceId}] Prepared for DFU. Protocol: {DfuProtocol}. Note: For DfuExclusiveMode devices, waiting for native library (ValnenexBus) to send device state change notification to 'DfuMode'.",
                dfuStatusChanged.DeviceId, device.DfuProtocol);
        }
        catch (Exception ex)
        {
            this.HandlePreparingDeviceFailed(dfuStatusChanged.DfuRequestId, device.DeviceId, ex);
            this.logger.LogError(ex, "[{DeviceId}] Failed to prepare for DFU (Protocol: {DfuProtocol}), switching DFU status to \"Failed\"", dfuStatusChanged.DeviceId, device.DfuProtocol);
            throw;
        }
    }

    /// <summary>Publishes device updated event, if device is not Bluetooth.</summary>
    /// <param name="device">Device.</param>
    private void PublishDeviceUpdatedIfNotBluetooth(IAttachedDevice device)
    {
        // Start of DFU process for Bluetooth devices is triggered from BluetoothDeviceBackgroundService,
        // because both Bluetooth modules need separate DFU process.
        // Device should be published as updated to kick off this DFU processes.
        if (device.Properties.DfuProtocol != DeviceDfuProtocol.Bluetooth)
        {
            this.PublishDeviceUpdated(device);
        }
    }

    /// <summary>
    /// Opens the library, gets the reference to the device(s), subscribes to the attached device notifications and enters infinite loop.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task LoadDeviceLibraryAsync(CancellationToken cancellationToken)
    {
        // If shutdown was already requested, nothing is loaded and isDeviceLibraryInitialized
        // stays false.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // The flag is set right after Initialize, before the version query, so a resume during
            // version loading already re-enumerates. Any later failure in this method clears it
            // again.
            this.deviceLibrary.Initialize();
            this.isDeviceLibraryInitialized = true;

            var versionData = await this.deviceLibrary.GetAllLibrariesAsync(cancellationToken);

            foreach (var item in versionData)
            {
                this.logger.LogInformation("Loaded Library: {Name}, Version: {Version}", item.LibraryName, item.LibraryVersion);

                // Only the ValnenexBus entry produces DeviceLibraryLoaded. An empty or whitespace
                // version for it counts as a load failure and goes to the catch. If no entry has
                // that name, no DeviceLibraryLoaded is published.
                if (item.LibraryName == "ValnenexBus")
                {
                    if (string.IsNullOrWhiteSpace(item.LibraryVersion))
                    {
                        throw new Exception("ValnenexBus Library version is empty");
                    }

                    this.subscription.Publish(new DeviceLibraryLoaded { Version = item.LibraryVersion });
                }
            }

            this.logger.LogInformation("Starting processing notifications");
            // Awaiting here keeps the tracked task running for as long as the library processes
            // notifications.
            await this.deviceLibrary.ProcessNotificationsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Every failure, from Initialize through the notification loop and including
            // cancellation, clears the flag. It is rethrown wrapped, so the tracked task ends
            // faulted with the original exception as its inner exception.
            this.isDeviceLibraryInitialized = false;
            throw new Exception("Could not load device library", ex);
        }
    }

    private void HandleMachineHasResumedFromSleep(MachineHasResumedFromSleep resumed)
    {
        // A resume before the library finishes Initialize, or after a load failure, only produces
        // a debug log.
        if (!this.isDeviceLibraryInitialized)
        {
            this.logger.LogDebug("Skipping device re-enumeration on resume because device library is not initialized yet.");
            return;
        }

        try
        {
            this.logger.LogInformation("Machine resumed from sleep. Triggering device re-enumeration.");

            // ValnenexBus and DisplayManager can miss USB device-change notifications during sleep/hibernate.
            // Re-enumeration forces both plugins to refresh topology after resume.
            this.deviceLibrary.ReEnumerateDevices();
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to re-enumerate devices after machine resumed from sleep.");
        }
    }

    /// <summary>
    /// Raised once the repository has listed devices. Historical devices are only logged. Each
    /// attached device goes through the normal attach path, and a summary event follows.
    /// </summary>
    private void HandleDevicesEnumerated(IEnumerable<IAttachedDevice> devices)
    {
        // Log historical devices.
        foreach (var device in this.devicesRepository.GetHistoricalDevices())
        {
            this.logger.LogInformation("[{DeviceId}] Found historical \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            this.logger.LogDebug("[{DeviceId}] Found historical {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));
        }

        foreach (var device in devices)
        {
            this.logger.LogInformation("[{DeviceId}] Found attached \"{DeviceProductName}\"", device.DeviceId, device.Properties.ProductName);
            this.logger.LogDebug("[{DeviceId}] Found attached {DeviceProperties}", device.DeviceId, JsonSerializer.Serialize(device.Properties, DefaultJsonOptions.SerializeForLogs));

            // Start handling/publishing current attached devices.
            this.HandleDeviceAttached(device);
            this.StartReadingDeviceSettings(device);
        }

        // Publish devices summary.
        this.PublishDevicesEnumeratedAsync();
    }

    /// <summary>
    /// Builds the summary from every device the repository returns properties for, and uses the
    /// shutdown token for that query.
    /// </summary>
    private async Task PublishDevicesEnumeratedAsync()
    {
        var devicesEnumerated = new DevicesEnumerated { DevicesProperties = await this.devicesRepository.GetAllDevicesPropertiesAsync(this.gracefulShutdownToken) };
        this.logger.LogDebug("Devices have been listed: {DevicesEnumerated}", JsonSerializer.Serialize(devicesEnumerated, DefaultJsonOptions.SerializeForLogs));
        this.subscription.Publish(devicesEnumerated);
    }

    /// <summary>
    /// Reads every setting value of one device and publishes them in a single DeviceSettingsRead. A
    /// lookup or read failure is logged, and nothing is published.
    /// </summary>
    private async Task HandleGetDeviceSettingsAsync(DeviceSettingsRequested incomingEvent)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] Reading all settings", incomingEvent.DeviceId);

            var attachedDevice = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            IImmutableList<Setting> settings;

            // Bulk-capable devices return all values in one call. Otherwise the metadata list is
            // fetched and each setting is read one at a time.
            if (attachedDevice.SupportsBulkSettingsReading)
            {
                // The using declaration ends with the if block, so the Trace timing covers only
                // the bulk call.
                using var performanceLogger = new PerformanceLogger(
                    this.logger,
                    "Get all settings for {DeviceId}",
                    LogLevel.Trace,
                    incomingEvent.DeviceId);

                settings = (await attachedDevice.GetSettingsAsync(this.gracefulShutdownToken)).ToImmutableList();
            }
            else
            {
                using var performanceLogger = new PerformanceLogger(
                    this.logger,
                    "Get all settings without bulk reading for {DeviceId}",
                    LogLevel.Trace,
                    incomingEvent.DeviceId);

                var settingsList = await attachedDevice.GetSettingsMetadataAsync(this.gracefulShutdownToken);
                var readSettings = new List<Setting>();

                // A setting that fails to read is logged and left out, so partial results are
                // still published. Example: 10 metadata entries with 2 failed reads pass 8
                // settings to ApplySettingRelationshipsAsync.
                foreach (var settingItem in settingsList)
                {
                    try
                    {
                        var readSetting = await attachedDevice.GetSettingAsync(settingItem.Name, this.gracefulShutdownToken);
                        readSettings.Add(readSetting);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, "[{DeviceId}] Failed to read setting during all settings reading. Failed to read {Name}", incomingEvent.DeviceId, settingItem.Name);
                    }
                }

                // Relationships between settings are applied to the individually read values
                // before they are published.
                settings = (await attachedDevice.ApplySettingRelationshipsAsync(readSettings)).ToImmutableList();
            }

            this.subscription.Publish(
                new DeviceSettingsRead
                {
                    DeviceId = incomingEvent.DeviceId,
                    SerialNumber = attachedDevice.SerialNumber,
                    Settings = settings,
                    LensDeviceId = attachedDevice.LensDeviceId,
                });

            // The logged count is taken after relationships were applied, so it matches the
            // published list.
            this.logger.LogInformation("[{DeviceId}] Read {SettingsCount} settings values", attachedDevice.DeviceId, settings.Count);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to read all settings", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Handles a request to check if a firmware update is available for the device.
    /// </summary>
    /// <param name="incomingEvent">Incoming display firmware update check event.</param>
    private async Task HandleDisplayFirmwareUpdateCheckAsync(DisplayFirmwareUpdateCheckRequested incomingEvent)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] Handling Firmware update check", incomingEvent.DeviceId);
            var attachedDevice = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            // Only DisplayManagerDtc devices are checked. Any other type returns without
            // publishing anything.
            if (attachedDevice.DeviceType != DeviceType.DisplayManagerDtc)
            {
                return;
            }

            string? firmwareVersion;

            using (new PerformanceLogger(
                this.logger,
                "Check firmware update for {DeviceId}",
                LogLevel.Trace,
                incomingEvent.DeviceId))
            {
                firmwareVersion = await attachedDevice.CheckFirmwareUpdateAsync(this.gracefulShutdownToken);
            }

            // A null or empty version means no update, and then only a log entry is written.
            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                this.subscription.Publish(new DisplayManagerFirmwareUpdateAvailable
                {
                    DeviceId = attachedDevice.DeviceId,
                    FirmwareVersion = firmwareVersion,
                });

                this.logger.LogInformation("[{DeviceId}] Read firmware update version: {Version}", attachedDevice.DeviceId, firmwareVersion);
            }
            else
            {
                this.logger.LogInformation("[{DeviceId}] No firmware update available", attachedDevice.DeviceId);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to read firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Asks a DisplayManagerDtc device to start its firmware update, and ignores every other device
    /// type. The boolean result is only logged; no event is published on either outcome.
    /// </summary>
    private async Task HandleDisplayFirmwareUpdateRequestAsync(DisplayFirmwareUpdateExecutionRequested incomingEvent)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] handle firmware update request", incomingEvent.DeviceId);
            var attachedDevice = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            if (attachedDevice.DeviceType != DeviceType.DisplayManagerDtc)
            {
                return;
            }

            var result = false;
            using (new PerformanceLogger(
                this.logger,
                "Send firmware update for {DeviceId}",
                LogLevel.Trace,
                incomingEvent.DeviceId))
            {
                result = await attachedDevice.RequestFirmwareUpdateAsync(this.gracefulShutdownToken);
            }

            if (result)
            {
                this.logger.LogInformation("[{DeviceId}] Firmware update has triggered", attachedDevice.DeviceId);
            }
            else
            {
                this.logger.LogWarning("[{DeviceId}] Firmware update request failed", attachedDevice.DeviceId);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to request firmware update", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// LockSetting is a nullable bool. True adds or replaces this setting's lock, false removes it,
    /// and null leaves the dictionary untouched. LockedSettingUpdated is published for true and
    /// null, and for false unless the device had no locks, in which case the method returns early.
    /// </summary>
    private void UpdateLockedSettingDictionary(DeviceSettingUpdateRequested incomingEvent)
    {
        if (incomingEvent.LockSetting == true)
        {
            var lockedSetting = new LockedSetting(incomingEvent.SettingName, incomingEvent.SettingValue!);

            // Example: device D holds [Brightness=5]. Locking Brightness=7 replaces that element,
            // giving [Brightness=7]; locking Contrast=3 then appends, giving [Brightness=7,
            // Contrast=3].
            this.deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [lockedSetting],
                (key, existing) =>
                {
                    if (!existing.Any(s => s.SettingName == incomingEvent.SettingName))
                    {
                        return [.. existing, lockedSetting];
                    }

                    return [.. existing.Select(s => s.SettingName == incomingEvent.SettingName ? lockedSetting : s)];
                });

            this.logger.LogDebug("[{DeviceId}] Locked setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
        else if (incomingEvent.LockSetting == false)
        {
            if (!this.deviceIdToLockedSetting.ContainsKey(incomingEvent.DeviceId))
            {
                return;
            }

            // AddOrUpdate runs the filter against the array that is current at that moment. If the
            // key disappeared after ContainsKey, the add path stores an empty array, and the next
            // step removes it.
            var lockedSettings = this.deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [],
                (key, existing) => [.. existing.Where(s => s.SettingName != incomingEvent.SettingName)]);

            this.logger.LogDebug("[{DeviceId}] Unlocked setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

            if (lockedSettings.Length == 0)
            {
                // This TryRemove overload removes the entry only if it still holds this same empty
                // array, so a lock added concurrently in between is kept.
                this.deviceIdToLockedSetting.TryRemove(new KeyValuePair<string, LockedSetting[]>(incomingEvent.DeviceId, lockedSettings));
            }
        }

        this.subscription.Publish(new LockedSettingUpdated
        {
            DeviceId = incomingEvent.DeviceId,
            SettingName = incomingEvent.SettingName,
            Value = incomingEvent.SettingValue,
            LockSetting = incomingEvent.LockSetting,
        });
    }

    /// <summary>
    /// Only requests whose Source is BusRequest are blocked; other sources can change a locked
    /// setting. The check runs after UpdateLockedSettingDictionary, so it sees the lock state that
    /// this same request just set. An unlocking request therefore passes.
    /// </summary>
    private bool CheckIfSettingIsLocked(DeviceSettingUpdateRequested incomingEvent)
    {
        return this.deviceIdToLockedSetting.TryGetValue(incomingEvent.DeviceId, out var lockedSettings) &&
               lockedSettings.Any(s => s.SettingName == incomingEvent.SettingName) &&
               incomingEvent.Source == UpdateRequestSource.BusRequest;
    }

    private async Task HandleUpdateDeviceSettingAsync(DeviceSettingUpdateRequested incomingEvent)
    {
        try
        {
            this.logger.LogInformation("[{DeviceId}] Updating setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

            this.UpdateLockedSettingDictionary(incomingEvent);

            if (this.CheckIfSettingIsLocked(incomingEvent))
            {
                throw new Exception($"Unable to modify {incomingEvent.SettingName} on device {incomingEvent.DeviceId}, setting is locked by policy.");
            }

            // When a request carries no plain value, no compound value, and AutoMode is off, the
            // current value is read from the device and written back unchanged.
            var attachedDevice = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            // AutoMode is true for settings that are manually set by operator.
            var valueToSet = incomingEvent.SettingValue == null && incomingEvent.SettingValueCompound == null && !incomingEvent.AutoMode
                ? attachedDevice.GetSettingAsync(incomingEvent.SettingName, this.gracefulShutdownToken).Result.Value
                : incomingEvent.SettingValue;

            await attachedDevice.SetSettingAsync(incomingEvent.SettingName, valueToSet, incomingEvent.SettingValueCompound, incomingEvent.AutoMode, this.gracefulShutdownToken);

            // The success acknowledgement echoes LockSetting, so the requester can tell a lock
            // request from a plain update.
            this.subscription.Publish(new DeviceSettingUpdated { DeviceId = incomingEvent.DeviceId, SettingName = incomingEvent.SettingName, Status = true, LockSetting = incomingEvent.LockSetting });

            this.logger.LogDebug("[{DeviceId}] Updated {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to update setting {SettingName}", incomingEvent.DeviceId, incomingEvent.SettingName);

            // This is only for getting ACK from EG whether Device Setting has been updated.
            this.subscription.Publish(new DeviceSettingUpdated { DeviceId = incomingEvent.DeviceId, SettingName = incomingEvent.SettingName, ErrorDesc = ex.InnerException?.Message ?? ex.Message, Status = false, LockSetting = incomingEvent.LockSetting });
        }
    }

    /// <summary>
    /// A lookup failure for the ID and a device-side reboot error both end in the same error log.
    /// </summary>
    private void HandleDeviceRebootRequested(DeviceRebootRequested incomingEvent)
    {
        this.logger.LogInformation("[{DeviceId}] Rebooting device", incomingEvent.DeviceId);

        try
        {
            this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId).Reboot();
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to reboot", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Same pattern as reboot: a lookup or reset failure is only logged.
    /// </summary>
    private void HandleDeviceResetRequested(DeviceResetRequested incomingEvent)
    {
        this.logger.LogInformation("[{DeviceId}] Resetting device", incomingEvent.DeviceId);

        try
        {
            this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId).Reset();
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to reset", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Reads a single frame from the device as a setting. PresenterTracking chooses which capture
    /// setting is read. The read is capped at 30 seconds and also stops on shutdown.
    /// </summary>
    private async Task HandleDeviceSnapshotRequestedAsync(DeviceSnapshotRequested incomingEvent)
    {
        this.logger.LogInformation("[{DeviceId}] Requesting screenshot from device", incomingEvent.DeviceId);
        Setting? setting = null;

        try
        {
            var attachedDevice = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);

            using (var snapshotTimeoutCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.gracefulShutdownToken))
            {
                snapshotTimeoutCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(30));

                var snapshotSettingName = incomingEvent.PresenterTracking ? "Presenter Tracking Frame Capture" : "Single Frame Capture";

                setting = await attachedDevice.GetSettingAsync(
                    snapshotSettingName,
                    snapshotTimeoutCancellationTokenSource.Token);
            }

            this.logger.LogDebug("[{DeviceId}] Received Screenshot from device", incomingEvent.DeviceId);
        }
        catch (OperationCanceledException ex)
        {
            this.logger.LogWarning(ex, "[{DeviceId}] Screenshot request timed out or was cancelled", incomingEvent.DeviceId);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to retrieve screenshot from device", incomingEvent.DeviceId);
        }

        // Published on every path. After a timeout or failure, Setting stays null, so the
        // requester always gets a reply carrying its FrameId.
        this.subscription.Publish(new DeviceSnapshotReceived { DeviceId = incomingEvent.DeviceId, Setting = setting, FrameId = incomingEvent.FrameId });
    }

    private async Task HandleGetDeviceSettingAsync(DeviceSettingValueRequested incomingEvent)
    {
        if (this.excludedDeviceSettings.Contains(incomingEvent.SettingName))
        {
            return;
        }

        this.logger.LogInformation("[{DeviceId}] Getting {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);

        // The key pairs device and setting, for example "dev1:Brightness". If the limiter refuses
        // the key, this request returns without reading or publishing, while reads of other
        // settings on the same device go ahead.
        var requestId = $"{incomingEvent.DeviceId}:{incomingEvent.SettingName}";

        if (!this.multipleRequestsLimiter.TryRegisterRequest(requestId))
        {
            this.logger.LogInformation("[{DeviceId}] Getting {SettingName} setting already in progress, skipping request", incomingEvent.DeviceId, incomingEvent.SettingName);
            return;
        }

        try
        {
            var setting = await this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId).GetSettingAsync(incomingEvent.SettingName, this.gracefulShutdownToken);

            this.subscription.Publish(new DeviceSettingValueRead { DeviceId = incomingEvent.DeviceId, Setting = setting });
            this.logger.LogDebug("[{DeviceId}] Read {SettingName} setting value of \"{Value}\"", incomingEvent.DeviceId, incomingEvent.SettingName, setting.ToString());

            // Runs only after a successful read. For a Factory Reset read, it re-applies the
            // device's locked settings.
            await this.HandleLockedSettingsFactoryResetAsync(incomingEvent);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to read {SettingName} setting", incomingEvent.DeviceId, incomingEvent.SettingName);

            this.subscription.Publish(new ErrorOccurred { Source = ErrorSource.DeviceLibrary, Message = $"Failed to read \"{incomingEvent.SettingName}\" setting: {ex.Message}", Code = ErrorCode.SettingValueReadFailed });
        }

        // Reached after both success and failure, because the catch above does not rethrow. This
        // releases the key for the next request.
        this.multipleRequestsLimiter.RequestFinished(requestId);
    }

    /// <summary>
    /// Rewrites each locked value through HandleUpdateDeviceSettingAsync. The request leaves
    /// LockSetting unset, so the stored locks are kept as they are, and it iterates the array it
    /// fetched, so a concurrent lock change does not alter this loop.
    /// </summary>
    private async Task HandleLockedSettingsFactoryResetAsync(DeviceSettingValueRequested incomingEvent)
    {
        if (incomingEvent.SettingName != "Factory Reset" || !this.deviceIdToLockedSetting.TryGetValue(incomingEvent.DeviceId, out var lockedSettings))
        {
            return;
        }

        foreach (var lockedSetting in lockedSettings)
        {
            this.logger.LogInformation("[{DeviceId}] Rewriting locked setting {SettingName} after factory reset", incomingEvent.DeviceId, lockedSetting.SettingName);

            await this.HandleUpdateDeviceSettingAsync(new DeviceSettingUpdateRequested { DeviceId = incomingEvent.DeviceId, SettingName = lockedSetting.SettingName, SettingValue = lockedSetting.Value });
        }
    }

    /// <summary>
    /// An empty or null DeviceId clears locks for all devices, and any other value clears just that
    /// device. Entries are removed before the reread, and each reread goes through
    /// HandleGetDeviceSettingAsync, so fresh values are published and the exclusion set and limiter
    /// apply.
    /// </summary>
    private async void HandleClearLockedSettings(ClearLockedSettings incomingEvent)
    {
        if (string.IsNullOrEmpty(incomingEvent.DeviceId))
        {
            this.logger.LogInformation("Clearing locked settings for all devices");

            // The entries are copied before Clear so the loop still knows which device and setting
            // names to reread.
            var allLockedSettings = this.deviceIdToLockedSetting.ToArray();
            this.deviceIdToLockedSetting.Clear();

            foreach (var (deviceId, deviceLockedSettings) in allLockedSettings)
            {
                foreach (var lockedSetting in deviceLockedSettings)
                {
                    this.logger.LogDebug("[{DeviceId}] Requesting update of cleared locked setting {SettingName}", deviceId, lockedSetting.SettingName);
                    await this.HandleGetDeviceSettingAsync(new DeviceSettingValueRequested { DeviceId = deviceId, SettingName = lockedSetting.SettingName });
                }
            }

            return;
        }

        this.logger.LogInformation("[{DeviceId}] Clearing locked settings", incomingEvent.DeviceId);

        if (this.deviceIdToLockedSetting.TryGetValue(incomingEvent.DeviceId, out var lockedSettings))
        {
            this.deviceIdToLockedSetting.TryRemove(incomingEvent.DeviceId, out _);

            foreach (var lockedSetting in lockedSettings)
            {
                this.logger.LogDebug("[{DeviceId}] Requesting update of cleared locked setting {SettingName}", incomingEvent.DeviceId, lockedSetting.SettingName);
                await this.HandleGetDeviceSettingAsync(new DeviceSettingValueRequested { DeviceId = incomingEvent.DeviceId, SettingName = lockedSetting.SettingName });
            }
        }
    }

    private void HandleGetLoggingConfiguration(DeviceLibraryLogRequested incomingEvent)
    {
        this.logger.LogInformation("Reading device library logging configuration");

        try
        {
            // Reads the library's current log path and level and publishes them. Failures are only
            // logged.
            var loggingConfig = this.deviceLibrary.GetLoggingConfiguration();
            this.subscription.Publish(new DeviceLibraryLogRetrieved { Path = loggingConfig.Path, LogLevel = loggingConfig.LogLevel });
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to read device library logging configuration");
        }
    }

    private void HandleSetLoggingConfiguration(DeviceLibrarySetLogRequested incomingEvent)
    {
        this.logger.LogInformation("Writing device library logging configuration");

        try
        {
            // Passes the requested path and level to the library. No confirmation event is
            // published.
            this.deviceLibrary.SetLoggingConfiguration(incomingEvent.Path, incomingEvent.LogLevel);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to write device library logging configuration");
        }
    }

    /// <summary>
    /// Starts the metadata read on the thread pool, so the library callback that called this
    /// returns at once. The task is added to the tracker, and failures are logged inside it.
    /// </summary>
    private void StartReadingDeviceSettings(IAttachedDevice device)
    {
        this.tasksTracker.Add(Task.Run(ReadDeviceSettingsDefinitionAsync));
        return;

        async Task ReadDeviceSettingsDefinitionAsync()
        {
            this.logger.LogInformation("[{DeviceId}] Start reading settings metadata", device.DeviceId);

            try
            {
                // Metadata describes which settings exist. Values are read separately by the value
                // and all-settings handlers.
                var settingsMetadata = await device.GetSettingsMetadataAsync(this.gracefulShutdownToken);

                this.subscription.Publish(new DeviceSettingsMetadataRead
                {
                    DeviceId = device.DeviceId,
                    SettingsMetadata = settingsMetadata.ToImmutableList(),
                });

                this.logger.LogInformation("[{DeviceId}] Read {SettingsMetadataCount} settings metadata", device.DeviceId, settingsMetadata.Count);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "[{DeviceId}] Failed to read settings metadata", device.DeviceId);
            }
        }
    }

    /// <summary>
    /// Removes all historical devices, then publishes the remaining device list. This handler has
    /// no try/catch of its own.
    /// </summary>
    private async Task HandleRequestDeviceListCleanupAsync(DeviceListCleanupRequested incomingEvent)
    {
        // Delete all historical devices
        await this.devicesRepository.RemoveHistoricalDevicesAsync();

        // Publish cleaned event
        var deviceListCleaned = new DeviceListCleaned
        {
            DevicesProperties = await this.devicesRepository.GetAllDevicesPropertiesAsync(this.gracefulShutdownToken),
        };

        this.subscription.Publish(deviceListCleaned);
    }

    private async Task HandleDeviceRemovalAsync(DeviceRemovalRequested incomingEvent)
    {
        // DeviceDeleted goes out before the removal attempt, whatever its result.
        this.subscription.Publish(new DeviceDeleted { DeviceId = incomingEvent.DeviceId });

        // Handle historical device removal
        var removed = await this.devicesRepository.RemoveHistoricalDeviceAsync(incomingEvent.DeviceId);

        // The summary is republished only when the repository reports that something was actually
        // removed.
        if (removed)
        {
            // Enumerate devices again
            this.PublishDevicesEnumeratedAsync();
        }
    }

    private void HandleDeviceStuckInDfu(DeviceStuckInDfu incomingEvent)
    {
        try
        {
            // Marks the device as stuck in DFU and republishes its properties. The repeated
            // Executing status in HandleDfuStatusChangedAsync can later bring it back to DfuMode.
            var device = this.devicesRepository.GetAttachedDevice(incomingEvent.DeviceId);
            device.StuckInDfu();
            this.PublishDeviceUpdated(device);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to pass stuck in dfu status", incomingEvent.DeviceId);
        }
    }

    /// <summary>
    /// Forwards status values used to disable settings. Only SettingNotSupportedException is caught
    /// here, and it is logged as a warning that names the setting.
    /// </summary>
    private async Task HandleDeviceStatusUpdateAsync(DeviceStatusUpdate deviceStatusUpdate)
    {
        this.logger.LogInformation("[{DeviceId}] Passing current statuses to the device", deviceStatusUpdate.DeviceId);

        try
        {
            var attachedDevice = this.devicesRepository.GetAttachedDevice(deviceStatusUpdate.DeviceId);
            await attachedDevice.UpdateStatusesForDisablingSettingsAsync(deviceStatusUpdate.Statuses);
        }
        catch (SettingNotSupportedException ex)
        {
            this.logger.LogWarning("[{DeviceId}] Setting '{SettingName}' is not supported, skipping status update", deviceStatusUpdate.DeviceId, ex.SettingName);
        }
    }

    private void PublishDeviceUpdated(IAttachedDevice device)
    {
        this.subscription.Publish(new DeviceUpdated { Properties = device.Properties });
    }

    private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested c)
    {
        // Sends the request to the library, and this handler publishes nothing itself.
        this.deviceLibrary.SendCallControlRequestGetPrimaryDeviceAsync(this.gracefulShutdownToken);
    }

    private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest)
    {
        try
        {
            // A user can use EG to change the primary device before EG receives our device DeviceType changed notification.
            // I think the safest is to get the most recent device type from the repository, so that we don't have race conditions
            // between EG and the service.
            var latestDevice = this.devicesRepository.GetAttachedDevice(incomingRequest.DeviceId);
            // The device is fetched by ID when the request arrives, and the call goes to that
            // object. A lookup failure is logged.
            latestDevice.SetAsPrimaryCallControlDeviceAsync(this.gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed set Primary device ", incomingRequest.DeviceId);
        }
    }

    private async Task HandleDeviceSettingPossibleValuesUpdateRequestedAsync(Events.DeviceSettingPossibleValuesUpdateRequested requested)
    {
        try
        {
            var attachedDevice = this.devicesRepository.GetAttachedDevice(requested.DeviceId);
            this.logger.LogInformation("[{DeviceId}] Updating possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);

            await attachedDevice.ModifySettingPossibleValuesAsync(requested.SettingName, requested.PossibleValues, this.gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[{DeviceId}] Failed to update possible values for setting {SettingName}", requested.DeviceId, requested.SettingName);
        }
    }

    /// <summary>
    /// Unified handler for AERS settings received from multiple call providers.
    /// This replaces the type-specific handlers and uses the unified AERSSettingsReceived event.
    /// </summary>
    /// <param name="settings">AERS settings from any call provider (Teams or Zoom).</param>
    public void HandleSendAERSSettings(Events.Events.CallControl.AERSSettingsReceived settings)
    {
        // The event's DevicePath becomes the DeviceId of the bus message sent to the library.
        this.deviceLibrary.SendAERSEventSettingAsync(
            new BusAERSEventSetting { DeviceId = settings.DevicePath, Settings = settings.Settings },
            this.gracefulShutdownToken);
    }

    private bool ShouldSkipSoftwareComponent(string deviceId)
    {
        if (ApplicationInfoProvider.IsSoftwareComponent(deviceId))
        {
            this.logger.LogDebug("[{DeviceId}] Ignoring DFU status change for software component", deviceId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// HuddleSpace maps to General Device Name, and every other type, including unlisted ones, maps
    /// to Custom Name.
    /// </summary>
    private string DeviceNameUpdateSetting(DeviceType deviceType)
    {
        return deviceType switch
        {
            DeviceType.DeskPhoneDtc or DeviceType.DrataviaRealPresenceTrio => "Custom Name",
            DeviceType.HuddleSpace => "General Device Name",
            _ => "Custom Name",
        };
    }

    private async Task HandleDeviceNameUpdateRequestedAsync(DeviceNameUpdateRequested requested)
    {
        var attachedDevice = this.devicesRepository.GetAttachedDevice(requested.DeviceId);

        // IsEnabled avoids the type check when Information logging is off. Unlisted device types
        // still get an update attempt with Custom Name.
        if (this.logger.IsEnabled(LogLevel.Information) &&
            attachedDevice.DeviceType is not DeviceType.HuddleSpace and not
                DeviceType.DrataviaRealPresenceTrio and not DeviceType.DeskPhoneDtc)
        {
            this.logger.LogInformation(
                "Received DeviceNameUpdateRequested for not-explicitly supported device type {deviceType}, will attempt to set a device custom name, but it may not work",
                attachedDevice.DeviceType);
        }

        // Update the relevant setting, because:
        // DTC supports — Custom Name
        // Legacy supports — General Device Name
        await this.HandleUpdateDeviceSettingAsync(
            new DeviceSettingUpdateRequested
            {
                DeviceId = requested.DeviceId,
                SettingName = this.DeviceNameUpdateSetting(attachedDevice.DeviceType),
                SettingValue = requested.NewName,
                AutoMode = false
            });
    }

    private async Task HandleRequestMIRIVOLogsAsync(RequestMIRIVOLogs incomingEvent)
    {
        this.logger.LogInformation("MIRIVO Logs requested by client");

        try
        {
            using var memoryStream = this.logFileCompressor.CompressMIRIVOLogFiles();
            var logArchive = memoryStream.ToArray();
            // Example: a 22-byte archive gives Status false, an error text and an empty string,
            // while a 500-byte archive gives Status true and a 668-character Base64 string.
            var success = logArchive.Length > 22; // ZIP "empty" archive size with no entries is exactly 22 bytes
            var logArchiveBase64 = success ? Convert.ToBase64String(logArchive) : string.Empty;

            this.subscription.Publish(new MIRIVOLogsReady
            {
                Status = success,
                Error = success ? string.Empty : "No log content found",
                LogArchiveBase64 = logArchiveBase64,
                RequestId = incomingEvent.RequestId,
            });
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to collect MIRIVO logs");
            // On failure, the reply carries the exception message and no archive, and still echoes
            // the RequestId.
            this.subscription.Publish(new MIRIVOLogsReady
            {
                Status = false,
                Error = ex.Message,
                RequestId = incomingEvent.RequestId,
            });
        }
    }
}
