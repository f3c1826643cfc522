/*
 * Tracks why a firmware update (DFU) should not or cannot proceed for a device, and appends
 * DFUWarning values to a list the caller passes in instead of returning one verdict. Each public
 * Check, Validate or Handle method looks at one condition, so callers can combine them as needed.
 * A cache of active devices keyed by DeviceId is filled by AddDeviceToCache and shrunk by
 * RemoveDeviceFromCache. The duplicate check uses it to find other devices with the same Vid and
 * Pid. Ids of devices that need a fresh check after an attach or a detach are kept in two lists,
 * which are read through GetDevicesForForceCheckDfu.
 */
using System.Collections.Concurrent;
using LensControlService.Executors;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
namespace LensControlService.DfuValidation
{
    public class DfuAvailabilityWarningsProcessor : IDfuAvailabilityWarningsProcessor
    {
        private readonly ILogger<DfuAvailabilityWarningsProcessor> logger;
        private readonly IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;
        /// <summary>
        /// Pid that gets the USB-only warning when the device is not connected directly via USB;
        /// only the Pid is compared, not the Vid.
        /// </summary>
        private const string FocusUcHeadphonesPid = "127";
        /// <summary>
        /// Holds the ids that shared the removed device's Vid and Pid; each removal replaces the
        /// whole list, so only the latest detach is remembered.
        /// </summary>
        private readonly List<string> duplicateDevicesToCheckDfuAfterDetachEvent = [];
        /// <summary>
        /// Ids of same-Vid/Pid devices that were not yet flagged multi-device when a duplicate was
        /// checked; an id leaves the list when that device itself is next checked.
        /// </summary>
        private readonly List<string> duplicateDevicesToCheckDfuAfterAttachEvent = [];
        /// <summary>
        /// Entries hold Vid, Pid and a mutable IsMultiDevice flag; only devices in an active state
        /// are added.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceCacheDfu> deviceCache = [];
        public IReadOnlyDictionary<string, DeviceCacheDfu> DeviceCache => deviceCache;
        public DfuAvailabilityWarningsProcessor(ILogger<DfuAvailabilityWarningsProcessor> logger, IDfuSupportedDevicesHelper dfuSupportedDevicesHelper)
        {
            this.logger = logger;
            this.dfuSupportedDevicesHelper = dfuSupportedDevicesHelper;
        }
        /// <summary>
        /// The USB check runs before the duplicate check; an exception is logged and swallowed, so
        /// warnings added before it stay in statuses and later checks are skipped.
        /// </summary>
        public void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            try
            {
                AddWarningForDevicesThatShouldBeConnectedViaUSB(currentDeviceData, statuses);
                AddWarningsForMultipleDevices(currentDeviceData, statuses);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{DeviceId}] Failed to process of adding DFU warnings.", currentDeviceData.DeviceId);
            }
        }
        public void AddDeviceToCache(DeviceData currentDeviceData)
        {
            // Detached, not Attached, DfuMode and Restricted devices are never cached, so they are
            // never counted as duplicates of another device.
            if (IsDeviceInInactiveState(currentDeviceData))
            {
                return;
            }
            // TryAdd keeps the first entry for an id, so a repeated call neither updates Vid/Pid
            // nor resets IsMultiDevice.
            deviceCache.TryAdd(currentDeviceData.DeviceId, new DeviceCacheDfu
            {
                Vid = currentDeviceData.Vid,
                Pid = currentDeviceData.Pid,
                IsMultiDevice = false
            });
        }
        public void RemoveDeviceFromCache(DeviceData currentDeviceData)
        {
            // The query is lazy and runs during AddRange, after the removal; the self-exclusion in
            // FindMultipleDevicesIds keeps the removed id out either way.
            IEnumerable<string> multipleDevices = FindMultipleDevicesIds(currentDeviceData);
            _ = deviceCache.TryRemove(currentDeviceData.DeviceId, out _);
            duplicateDevicesToCheckDfuAfterDetachEvent.Clear();
            duplicateDevicesToCheckDfuAfterDetachEvent.AddRange(multipleDevices);
        }
        /// <summary>
        /// Returns the list field itself rather than a copy when it has items; any other event
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        public IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName)
        {
            return eventName switch
            {
                DfuActionType.Detach => duplicateDevicesToCheckDfuAfterDetachEvent.Any() ? duplicateDevicesToCheckDfuAfterDetachEvent : [],
                DfuActionType.Attach => duplicateDevicesToCheckDfuAfterAttachEvent.Any() ? duplicateDevicesToCheckDfuAfterAttachEvent : [],
                _ => throw new ArgumentOutOfRangeException(nameof(eventName), eventName, "Invalid event type"),
            };
        }
        private static void AddWarningForDevicesThatShouldBeConnectedViaUSB(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            if (currentDeviceData.Pid == FocusUcHeadphonesPid && !currentDeviceData.IsConnectedDirectlyViaUsb)
            {
                statuses.Add(DFUWarning.DeviceShouldBeConnectedOnlyViaUSBCable);
            }
        }
        /// <summary>
        /// Example: A and B share Vid/Pid and are cached. Checking A finds B, adds
        /// MultipleDevicesError, flags A and queues B. Checking B finds B queued and A still
        /// present, so it warns, flags B and dequeues it without queueing A again. If A is gone by
        /// then, B gets no warning and its flag is left as it was.
        /// </summary>
        private void AddWarningsForMultipleDevices(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            IEnumerable<string> multipleDevicesIds = FindMultipleDevicesIds(currentDeviceData);
            // Devices queued by an earlier duplicate check take this path and return, so they
            // never queue their partners.
            if (duplicateDevicesToCheckDfuAfterAttachEvent.Contains(currentDeviceData.DeviceId))
            {
                if (multipleDevicesIds.Any())
                {
                    statuses.Add(DFUWarning.MultipleDevicesError);
                    UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, true);
                }
                _ = duplicateDevicesToCheckDfuAfterAttachEvent.Remove(currentDeviceData.DeviceId);
                return;
            }
            if (multipleDevicesIds.Any())
            {
                statuses.Add(DFUWarning.MultipleDevicesError);
                UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, true);
                // Devices already flagged multi are not queued, and Except stops an id from being
                // queued twice.
                IEnumerable<string> toAdd = multipleDevicesIds.Where(deviceId => !IsMultiDevice(deviceId)).Except(duplicateDevicesToCheckDfuAfterAttachEvent);
                duplicateDevicesToCheckDfuAfterAttachEvent.AddRange(toAdd);
            }
            else
            {
                // Clears the flag once no duplicate remains, so that device can be queued again
                // later.
                UpdateDeviceCacheToMultiDevice(currentDeviceData.DeviceId, false);
            }
        }
        private bool IsMultiDevice(string deviceId)
        {
            // Ids missing from the cache count as not multi-device.
            return deviceCache.TryGetValue(deviceId, out DeviceCacheDfu? device) && device.IsMultiDevice;
        }
        private void UpdateDeviceCacheToMultiDevice(string deviceId, bool isMultiDevice)
        {
            // Changes the cached instance in place; ids not in the cache are ignored.
            if (deviceCache.TryGetValue(deviceId, out DeviceCacheDfu? device))
            {
                device.IsMultiDevice = isMultiDevice;
            }
        }
        private IEnumerable<string> FindMultipleDevicesIds(DeviceData currentDeviceData)
        {
            // Lazy over the live dictionary: each Any() or enumeration reads the cache again.
            return deviceCache
                .Where(kvp => kvp.Value.Vid == currentDeviceData.Vid &&
                             kvp.Value.Pid == currentDeviceData.Pid &&
                             kvp.Key != currentDeviceData.DeviceId)
                .Select(kvp => kvp.Key);
        }
        private static bool IsDeviceInInactiveState(DeviceData currentDeviceData)
        {
            return currentDeviceData.State == DeviceState.Detached
                || !currentDeviceData.Attached
                || currentDeviceData.State == DeviceState.DfuMode
                || currentDeviceData.State == DeviceState.Restricted;
        }
        /// <summary>
        /// Only ValnenexBthDevice devices look up their own call status; for the others
        /// isDeviceInCall stays false and only currentlyInCall decides. A known call wins over an
        /// unknown status, and an exception adds Error, except TaskCanceledException, which is
        /// rethrown.
        /// </summary>
        public void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall)
        {
            try
            {
                bool? isDeviceInCall = false;
                if (currentDeviceData.DeviceType == DeviceType.ValnenexBthDevice)
                {
                    isDeviceInCall = IsDeviceInCall(currentDeviceData.DeviceId, deviceInCallStatus);
                }
                if (isDeviceInCall == true || currentlyInCall)
                {
                    logger.LogWarning("[{DeviceId}] Device is in call currently", currentDeviceData.DeviceId);
                    statuses.Add(DFUWarning.CallInProgressError);
                }
                else if (isDeviceInCall == null)
                {
                    logger.LogWarning("[{DeviceId}] Device call status is unknown", currentDeviceData.DeviceId);
                    statuses.Add(DFUWarning.CallStatusUnknown);
                }
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{DeviceId}] Error checking if device is in call", currentDeviceData.DeviceId);
                statuses.Add(DFUWarning.Error);
            }
        }
        private static bool? IsDeviceInCall(string deviceId, ConcurrentDictionary<string, bool> deviceInCallStatus)
        {
            // No entry yields null, which CheckDeviceInCall reports as CallStatusUnknown.
            if (!deviceInCallStatus.TryGetValue(deviceId, out bool value))
            {
                return null;
            }
            return value;
        }
        public bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData,
            List<DFUWarning> statuses)
        {
            // Returns false after adding DeviceNotSupportedByAnyExecutor, and true with no warning
            // otherwise.
            if (!dfuSupportedDevicesHelper.IsDeviceSupportedByExecutors(deviceData))
            {
                statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);
                return false;
            }
            return true;
        }
        public void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs)
        {
            // A device with no postpone data adds CanPostpone. An active postpone adds only
            // Postponed. Otherwise CanPostpone is added while postpones remain: allowed 3 with 2
            // used adds it, and 3 used adds nothing.
            if (deviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out PostponeUpdateData? value))
            {
                if (IsPostponed(value))
                {
                    statuses.Add(DFUWarning.Postponed);
                }
                else
                {
                    if (CanPostpone(value))
                    {
                        statuses.Add(DFUWarning.CanPostpone);
                    }
                }
            }
            else
            {
                statuses.Add(DFUWarning.CanPostpone);
            }
        }
        private static bool CanPostpone(PostponeUpdateData value)
        {
            // AllowedNumberOfPostpones of -1 means no limit.
            return value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;
        }
        private static bool IsPostponed(PostponeUpdateData value)
        {
            // The finish time is compared in UTC and is inclusive, so a postpone ending exactly
            // now still counts as active.
            return value.DateWhenPostponeFinishes != null && value.DateWhenPostponeFinishes >= DateTime.UtcNow;
        }
        /// <summary>
        /// Returns true only for a detached device, after adding DeviceOffline; in every other case
        /// it returns false, even when warnings were added.
        /// </summary>
        public bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses)
        {
            if (currentDeviceData.State == DeviceState.Detached)
            {
                logger.LogDebug("[{DeviceId}] Device is not attached anymore, ignoring", currentDeviceData.DeviceId);
                statuses.Add(DFUWarning.DeviceOffline);
                return true;
            }
            // Earbuds with component data are judged only by both earbuds being Online; earbuds
            // with null MultiComponentState fall through to the whole-device state check.
            if (currentDeviceData.DeviceType == DeviceType.Earbuds && currentDeviceData.MultiComponentState != null)
            {
                if (currentDeviceData.MultiComponentState.LeftEarbud != DeviceState.Online ||
                    currentDeviceData.MultiComponentState.RightEarbud != DeviceState.Online)
                {
                    logger.LogDebug("[{DeviceId}] One of the earbuds is not online, left: {MultiComponentStateLeftEarbud}, right: {MultiComponentStateRightEarbud}, cannot perform DFU",
                        currentDeviceData.DeviceId,
                        currentDeviceData.MultiComponentState.LeftEarbud,
                        currentDeviceData.MultiComponentState.RightEarbud);
                    statuses.Add(DFUWarning.SingleEarbudError);
                }
            }
            else
            {
                // DfuMode gets DFUInProgress instead of the generic DeviceIncorrectState.
                if (currentDeviceData.State is DeviceState.DfuMode or DeviceState.DfuMode)
                {
                    logger.LogDebug("[{DeviceId}] Device is {DataState}, DFU is in progress", currentDeviceData.DeviceId,
                        currentDeviceData.State);
                    statuses.Add(DFUWarning.DFUInProgress);
                }
                else if (currentDeviceData.State != DeviceState.Online)
                {
                    logger.LogDebug("[{DeviceId}] Device is {DataState}, cannot perform DFU", currentDeviceData.DeviceId, currentDeviceData.State);
                    statuses.Add(DFUWarning.DeviceIncorrectState);
                }
            }
            return false;
        }
        public void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled)
        {
            if (cloudConnectivityDisabled)
            {
                logger.LogInformation("[{DeviceId}] Fetching data from local product catalog", deviceData.DeviceId);
                statuses.Add(DFUWarning.LocalProductCatalogSource);
            }
        }
        public bool CheckBattery(ConcurrentDictionary<string, bool> deviceIdDfuBatterySufficiencyPairs, string deviceId,
            List<DFUWarning> statuses)
        {
            // The indexer requires deviceId to be present; a missing key throws
            // KeyNotFoundException rather than adding a warning.
            if (!deviceIdDfuBatterySufficiencyPairs[deviceId])
            {
                statuses.Add(DFUWarning.BatteryLowError);
                return false;
            }
            return true;
        }
        public void HandleFirmwareVersionEqual(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
        {
            logger.LogDebug("[{DeviceId}] Device has FW version: {FirmwareVersion}, it's equal to {TargetVersion}",
                deviceData.DeviceId, deviceData.FirmwareVersion, targetVersion);
            statuses.Add(DFUWarning.AvailableFirmwareVersionEqual);
        }
        public void HandleTargetedFirmwareLower(DeviceData deviceData, string targetVersion, List<DFUWarning> statuses)
        {
            logger.LogDebug("[{DeviceId}] Device has FW version: {FirmwareVersion}, is higher than {TargetVersion}",
                deviceData.DeviceId, deviceData.FirmwareVersion, targetVersion);
            statuses.Add(DFUWarning.AvailableFirmwareVersionLower);
        }
        public void HandleFirmwareNotAvailable(string deviceId, List<DFUWarning> statuses)
        {
            logger.LogDebug("[{DeviceId}] Firmware not available", deviceId);
            statuses.Add(DFUWarning.FirmwareArchiveNotFoundError);
        }
    }
}
