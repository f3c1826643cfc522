/*
 * Keeps per-device call state, device firmware update (DFU) activity, desktop app update progress
 * and the system battery state, and pushes each into the shared IDeviceBlockingState. Bus events
 * arrive through the handlers registered in the constructor, which fill four per-device
 * dictionaries keyed by device id. A call-status setting name is recorded when a device's settings
 * metadata is read; later value reads of that setting update the cached in-call flag and trigger a
 * call-state refresh. The blocking state can also ask for live call states through the delegate
 * attached in InitializeAsync and removed in Shutdown.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.Devices
{
    public sealed class DeviceBlockingStateBackgroundService : EventHandlingBackgroundService
    {
        private const string CallConnectionStatusConnected = "connected";
        private const string ClientApiSourceId = "Client API";
        private const int CallStateQueryTimeoutSeconds = 5;

        private readonly IDeviceOperations deviceOperations;
        private readonly IDeviceBlockingState deviceBlockingState;

        /// <summary>
        /// Device id to the name of the call-status setting found in that device's metadata; only
        /// devices listed here are examined for call state, both on value reads and on live
        /// queries.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> deviceCallStatusSettings = new();
        /// <summary>
        /// Device id to the primary connection bus device id, which GetSettingAsync needs to
        /// address the device.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> deviceBusIds = new();
        /// <summary>
        /// Last call state seen per device; a missing entry is read as not in call.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> deviceInCallStates = new();
        /// <summary>
        /// Used as a set of devices with DFU activity; values are only ever true.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> devicesDfuInProgress = new();

        public DeviceBlockingStateBackgroundService(
            ILogger<DeviceBlockingStateBackgroundService> logger,
            IDeviceOperations deviceOperations,
            IDeviceBlockingState deviceBlockingState,
            IBus eventBus)
            : base(logger, nameof(DeviceBlockingStateBackgroundService), eventBus: eventBus)
        {
            this.deviceOperations = deviceOperations;
            this.deviceBlockingState = deviceBlockingState;

            subscription
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead)
                .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingValueRead)
                .RegisterNonBlocking<SoftphoneInCallUpdated>(HandleSoftphoneInCallUpdated)
                .RegisterNonBlocking<DeviceCallConnectionStatusChanged>(HandleDeviceCallConnectionStatusChanged)
                .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
                .RegisterBlocking<LensDesktopUpdateStatusEvent>(HandleLensDesktopUpdateStatusChange)
                .RegisterBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged);
        }

        protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            // Lets the blocking state pull live per-device call states on demand; Shutdown
            // detaches the same method so it is not called after the service stops.
            deviceBlockingState.GetDeviceCallStatesAsync += GetDeviceCallStatesAsync;
        }

        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            deviceBlockingState.GetDeviceCallStatesAsync -= GetDeviceCallStatesAsync;
        }

        private void HandleDeviceDetached(DeviceDetached deviceDetatched)
        {
            // Forgets the device's bus id, setting name and cached call state, so a later live
            // query skips it until it is attached and its metadata is read again.
            deviceBusIds.TryRemove(deviceDetatched.Properties.DeviceId, out _);
            deviceCallStatusSettings.TryRemove(deviceDetatched.Properties.DeviceId, out _);
            deviceInCallStates.TryRemove(deviceDetatched.Properties.DeviceId, out _);
        }

        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            // TryAdd keeps the first bus id if the device id is already present, for example after
            // a second attach with no detach between them.
            deviceBusIds.TryAdd(deviceAttached.Properties.DeviceId, deviceAttached.Properties.PrimaryConnectionBusDeviceId);
        }

        private async Task HandleDeviceCallConnectionStatusChanged(DeviceCallConnectionStatusChanged statusChanged)
        {
            // Any status other than "connected" in any casing, including null, counts as not in
            // call.
            bool inCall = EqualsIgnoreCase(statusChanged.CallStatus, CallConnectionStatusConnected);
            await deviceBlockingState.SetSoftphoneInCallStatus(statusChanged.Source, inCall);
        }

        private async Task HandleSoftphoneInCallUpdated(SoftphoneInCallUpdated softphoneInCallUpdated)
        {
            // A fixed source id keeps the client API's in-call flag apart from the per-source
            // flags set by device connection status events.
            await deviceBlockingState.SetSoftphoneInCallStatus(ClientApiSourceId, softphoneInCallUpdated.InCall);
        }

        private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
        {
            // If a device exposes both supported settings, whichever comes first in the metadata
            // list is used.
            var supportedSetting = metadata.SettingsMetadata.Where(s => s.Name == "Call Status Check InCall" || s.Name == "Headset Call Status").FirstOrDefault();
            if (supportedSetting != null)
            {
                deviceCallStatusSettings.AddOrUpdate(metadata.DeviceId, supportedSetting.Name, (key, oldValue) => supportedSetting.Name);
            }
        }

        private void HandleDeviceSettingValueRead(DeviceSettingValueRead deviceSettingValueRead)
        {
            // Short-circuit order matters: the cached state is only updated when the read is for
            // this device's recorded call-status setting, and the refresh only runs when that
            // state actually changed.
            if (deviceCallStatusSettings.TryGetValue(deviceSettingValueRead.DeviceId, out var untypedSettingCallingStatusSetting) &&
                deviceSettingValueRead.Setting.Name == untypedSettingCallingStatusSetting &&
                HandleInCallSetting(deviceSettingValueRead.DeviceId, deviceSettingValueRead.Setting))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Device call state change detected for {deviceId}, new call state: {newInCall}",
                        deviceSettingValueRead.DeviceId, deviceInCallStates.GetValueOrDefault(deviceSettingValueRead.DeviceId, false));
                }
                // The refresh is started through tasksTracker rather than awaited, so this
                // blocking handler returns straight away.
                tasksTracker.Run(() => deviceBlockingState.RefreshCallState(false));
            }
        }

        /// <summary>
        /// Stores the new state and reports whether it differs from the cached one. Example: no
        /// prior entry reads as false, so a first read of true returns true, while a first read of
        /// false returns false and triggers nothing.
        /// </summary>
        private bool HandleInCallSetting(string deviceId, Setting setting)
        {
            bool oldValue = deviceInCallStates.GetValueOrDefault(deviceId, false);
            bool inCall = IsInCall(setting);
            deviceInCallStates.AddOrUpdate(deviceId, inCall, (key, oldValue) => inCall);
            return inCall != oldValue;
        }

        private bool IsInCall(Setting setting)
        {
            // A missing boolean value on the simple setting counts as not in call; unknown setting
            // names are never in call.
            return setting.Name switch
            {
                "Call Status Check InCall" => setting.ValueBool.GetValueOrDefault(),
                "Headset Call Status" => IsBluetoothDeviceInCall(setting),
                _ => false,
            };
        }

        /// <summary>
        /// Flattens the nested struct array and looks at every member named "State" in any casing.
        /// Example: groups [State=Idle] and [State=Active] give true, because one state is not
        /// "Idle"; a null value becomes an empty string and so also counts as in call.
        /// </summary>
        private bool IsBluetoothDeviceInCall(Setting setting)
        {
            if (setting.ValueStructArray == null || setting.ValueStructArray.Length == 0)
            {
                return false;
            }

            var callingStateSetting = setting.ValueStructArray.SelectMany(compoundSettings => compoundSettings)
                        .Where(compoundSetting => EqualsIgnoreCase(compoundSetting.Name, "State")).ToList();

            if (callingStateSetting.Count == 0)
            {
                return false;
            }

            return callingStateSetting.Any(compoundSetting => !EqualsIgnoreCase($"{compoundSetting.Value}", "Idle"));
        }

        private static bool EqualsIgnoreCase(string value, string expectedValue)
        {
            // Invariant culture with case ignored; two nulls compare equal, and null against a
            // non-null value does not.
            return string.Equals(value, expectedValue, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Reads the call-status setting live from every device with both a recorded setting name
        /// and a bus id, and returns a new map without touching the cached states. One token covers
        /// the whole loop, so the five seconds are shared: a slow early device leaves less time for
        /// the rest. A device whose read fails, or that has no bus id, is logged and left out of
        /// the result.
        /// </summary>
        private async Task<ConcurrentDictionary<string, bool>> GetDeviceCallStatesAsync()
        {
            ConcurrentDictionary<string, bool> result = new();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(CallStateQueryTimeoutSeconds));
            foreach (var deviceEntry in deviceCallStatusSettings)
            {
                if (deviceBusIds.TryGetValue(deviceEntry.Key, out var busDeviceId))
                {
                    try
                    {
                        var setting = await deviceOperations.GetSettingAsync(busDeviceId, deviceEntry.Value, cts.Token);
                        result.AddOrUpdate(deviceEntry.Key, IsInCall(setting), (key, old) => IsInCall(setting));
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Warning))
                        {
                            logger.LogWarning("Unable to get call state for {deviceId}: {error}", deviceEntry.Key, ex.Message);
                        }
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Unable to retrieve device handle for device {deviceId}: {error}", deviceEntry.Key, "not attached");
                    }
                }
            }
            return result;
        }

        private void HandleDfuStatusChanged(DfuStatusChanged status)
        {
            // A download in progress counts as active whatever the schedule status is.
            if (status.ScheduleStatus == DfuStatus.Scheduled ||
                status.ScheduleStatus == DfuStatus.Executing ||
                status.ScheduleStatus == DfuStatus.PreparingDevice ||
                status.DfuFileDownloadStatus == DownloadStatus.InProgress)
            {
                // Setting by indexer makes repeated active events for one device harmless.
                devicesDfuInProgress[status.DeviceId] = true;
                // The shared flag is only set on the change from no DFU to some DFU, so later
                // devices starting do not set it again.
                if (!deviceBlockingState.IsDeviceDfuInProgress)
                {
                    tasksTracker.Add(deviceBlockingState.SetDeviceDfuInProgress(true));
                    logger.LogInformation("Device DFU started for device {DeviceId}, further DFU operations will be paused until the DFU is complete.", status.DeviceId);
                }
            }
            else if (status.ScheduleStatus == DfuStatus.NotNeeded || status.ScheduleStatus == DfuStatus.Succeeded || status.ScheduleStatus == DfuStatus.Failed)
            {
                devicesDfuInProgress.TryRemove(status.DeviceId, out _);
                // The shared flag is only cleared once no device is left in the set. Example:
                // devices A and B active, A succeeds, so B keeps the flag set until it finishes
                // too.
                if (deviceBlockingState.IsDeviceDfuInProgress && devicesDfuInProgress.IsEmpty)
                {
                    tasksTracker.Add(deviceBlockingState.SetDeviceDfuInProgress(false));
                    logger.LogInformation("Device DFU completed for device {DeviceId} with status {Status}. Any pending DFU operations can now resume if needed.", status.DeviceId, status.ScheduleStatus);
                }
            }
            else if (status.ScheduleStatus == DfuStatus.Canceled)
            {
                // A canceled DFU only removes the device; the shared flag stays as it is until a
                // later finishing status finds the set empty.
                devicesDfuInProgress.TryRemove(status.DeviceId, out _);
            }
        }

        private void HandleLensDesktopUpdateStatusChange(LensDesktopUpdateStatusEvent updateStatusEvent)
        {
            bool wasInProgress = deviceBlockingState.IsLensDesktopUpdateInProgress;
            // Every event is passed on as it comes, with no check against the current value.
            tasksTracker.Add(deviceBlockingState.SetLensDesktopUpdateInProgress(updateStatusEvent.UpdateInProgress));

            if (updateStatusEvent.UpdateInProgress)
            {
                logger.LogInformation("Valnenex Studio update to version {Version} has started, further DFU operations will be paused until the DFU is complete", updateStatusEvent.Version);
            }
            else
            {
                var result = updateStatusEvent.Success ? "successfully" : "unsuccessfully";
                logger.LogInformation("Valnenex Studio update to version {Version} completed {Result}. Any pending DFU operations can now resume if needed.", updateStatusEvent.Version, result);
            }
        }

        private void HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryStateChanged)
        {
            // Only a real change is acted on; the log reads the old value from the blocking state
            // before SetSystemBatteryState replaces it.
            if (batteryStateChanged.OnBattery != deviceBlockingState.OnBattery)
            {
                logger.LogInformation("System battery state changed from {old} to {new}, updating device blocking state.",
                    deviceBlockingState.OnBattery ? "on battery" : "on AC power", batteryStateChanged.OnBattery ? "on battery" : "on AC power");
                deviceBlockingState.SetSystemBatteryState(batteryStateChanged.OnBattery);
            }
        }

    }
}
