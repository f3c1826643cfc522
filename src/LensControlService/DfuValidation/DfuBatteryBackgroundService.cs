/*
 * Keeps a battery-sufficiency verdict per device for firmware updates by reacting to bus events
 * and publishing DfuBatterySufficiencyChanged. A settings-metadata read triggers requests for
 * whichever battery settings the metadata lists. The requested values come back as
 * DeviceSettingValueRead events. Each one is reduced to a sufficiency flag stored per device for
 * single, left-earbud or right-earbud battery. A device whose metadata lists no battery setting is
 * reported as sufficient once.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;
namespace LensControlService.DfuValidation
{
    public sealed class DfuBatteryBackgroundService : EventHandlingBackgroundService
    {
        private const string ServiceName = nameof(DfuBatteryBackgroundService);
        /// <summary>
        /// Latest metadata per device; each read replaces the previous one.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceSettingsMetadataRead> deviceSettingMetadata = [];
        /// <summary>
        /// This dictionary and the next two map DeviceId to the last sufficiency value stored for
        /// the single, left and right battery; a missing key means no usable reading yet.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> deviceSBatteryLevelAcceptable = [];
        private readonly ConcurrentDictionary<string, bool> deviceLEBatteryLevelAcceptable = [];
        private readonly ConcurrentDictionary<string, bool> deviceREBatteryLevelAcceptable = [];
        /// <summary>
        /// Devices already reported as having no battery, so that a later metadata read does not
        /// repeat the event.
        /// </summary>
        private readonly ConcurrentBag<string> deviceNoBatteryLevel = [];
        public DfuBatteryBackgroundService(ILogger<DfuBatteryBackgroundService> logger, IBus eventBus)
            : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
        {
            subscription.RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent)
                .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
            this.logger = logger;
        }
        private void HandleDeviceSettingEvent(DeviceSettingValueRead device)
        {
            UpdateDeviceSetting(device.DeviceId, device.Setting);
        }
        private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
        {
            UpdateDeviceSettingsMetadata(metadata);
        }
        /// <summary>
        /// Requests at most one batch per call: singular first, then both earbuds if either earbud
        /// lacks a reading. Until a reply fills the matching dictionary, each new metadata read
        /// repeats the request. For example, if only the left value has arrived, the right-earbud
        /// branch asks for both again.
        /// </summary>
        private void TryGetInitialBatteryData(string deviceId)
        {
            if (!deviceSettingMetadata.ContainsKey(deviceId))
            {
                return;
            }
            if (deviceSettingMetadata[deviceId].SettingsMetadata.Where(x => x.Name == "Singular Battery Info").Count() > 0
               && (!deviceSBatteryLevelAcceptable.ContainsKey(deviceId)))
            {
                GetDeviceSetting(deviceId, "Singular Battery Info");
                return;
            }
            if (deviceSettingMetadata[deviceId].SettingsMetadata.Where(x => x.Name == "Left Earbud Battery Info").Count() > 0
                && (!deviceLEBatteryLevelAcceptable.ContainsKey(deviceId)))
            {
                GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                return;
            }
            if (deviceSettingMetadata[deviceId].SettingsMetadata.Where(x => x.Name == "Right Earbud Battery Info").Count() > 0
                && (!deviceREBatteryLevelAcceptable.ContainsKey(deviceId)))
            {
                GetDeviceSetting(deviceId, "Left Earbud Battery Info");
                GetDeviceSetting(deviceId, "Right Earbud Battery Info");
                return;
            }
            // Reached when the metadata lists no battery setting, or every listed one already has
            // a reading.
            if (deviceSBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceLEBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceREBatteryLevelAcceptable.ContainsKey(deviceId) ||
                deviceNoBatteryLevel.Contains(deviceId))
            {
                logger.LogDebug("Didn't ask for settings, already received them");
                return;
            }
            deviceNoBatteryLevel.Add(deviceId);
            logger.LogDebug("[{DeviceId}] Device don't have any battery level, assuming battery is sufficient", deviceId);
            subscription.Publish(new DfuBatterySufficiencyChanged
            {
                DeviceId = deviceId,
                Sufficient = true,
            });
        }
        private void UpdateDeviceSetting(string deviceId, Setting setting)
        {
            if (setting.Name != "Singular Battery Info" &&
                setting.Name != "Left Earbud Battery Info" &&
                setting.Name != "Right Earbud Battery Info")
            {
                return;
            }
            // A compound without a Level entry is ignored without publishing anything.
            if (setting.ValueCompound == null || !setting.ValueCompound.Exists(x => x.Name == "Level"))
            {
                logger.LogWarning("[{Deviceid}] Device setting {SettingName} have unknown composition", deviceId, setting.Name);
                return;
            }
            // A missing Charging entry counts as not charging; a missing Level value becomes -1.
            var isCharging = setting.ValueCompound.FirstOrDefault(x => x.Name == "Charging")?.ValueBool ?? false;
            var batteryLevel = setting.ValueCompound.FirstOrDefault(x => x.Name == "Level")?.ValueInt ?? -1;
            // With no level, sufficiency is published only while charging, and nothing is stored,
            // so the next valid reading is treated as the first.
            if (batteryLevel == -1)
            {
                logger.LogWarning("[{Deviceid}] Device setting {SettingName} have unknown value", deviceId, setting.Name);
                if (isCharging)
                {
                    subscription.Publish(new DfuBatterySufficiencyChanged
                    {
                        DeviceId = deviceId,
                        Sufficient = true,
                    });
                }
                return;
            }
            if (setting.Name == "Singular Battery Info")
            {
                UpdateBatteryLevel(deviceSBatteryLevelAcceptable, deviceId, batteryLevel, isCharging);
            }
            if (setting.Name == "Left Earbud Battery Info")
            {
                UpdateBatteryLevel(deviceLEBatteryLevelAcceptable, deviceId, batteryLevel, isCharging);
            }
            if (setting.Name == "Right Earbud Battery Info")
            {
                UpdateBatteryLevel(deviceREBatteryLevelAcceptable, deviceId, batteryLevel, isCharging);
            }
        }
        /// <summary>
        /// The first reading for a device is always stored and published. Later, while charging, a
        /// change is published only if the stored value was false. For example, a stored false
        /// while charging becomes true and is published. When not charging,
        /// TemporaryBatteryHelper.HasBatteryReadinessChanged decides whether the stored value
        /// changes.
        /// </summary>
        private void UpdateBatteryLevel(ConcurrentDictionary<string, bool> batteryDataCollection, string deviceId, long batteryLevel, bool isCharging)
        {
            var isSufficient = isCharging || TemporaryBatteryHelper.IsSufficientLevel(batteryLevel);
            if (batteryDataCollection.TryGetValue(deviceId, out var previousIsSufficient))
            {
                if (isCharging ? previousIsSufficient : !TemporaryBatteryHelper.HasBatteryReadinessChanged(batteryLevel, previousIsSufficient, deviceId))
                {
                    return;
                }
                batteryDataCollection[deviceId] = isSufficient;
                subscription.Publish(new DfuBatterySufficiencyChanged
                {
                    DeviceId = deviceId,
                    Sufficient = isSufficient,
                });
            }
            else
            {
                batteryDataCollection[deviceId] = isSufficient;
                subscription.Publish(new DfuBatterySufficiencyChanged
                {
                    DeviceId = deviceId,
                    Sufficient = isSufficient,
                });
            }
        }
        /// <summary>
        /// Publishes the request and returns; the value arrives later through
        /// HandleDeviceSettingEvent.
        /// </summary>
        private void GetDeviceSetting(string deviceId, string settingName)
        {
            subscription.Publish(new DeviceSettingValueRequested
            {
                DeviceId = deviceId,
                SettingName = settingName
            });
        }
        private void UpdateDeviceSettingsMetadata(DeviceSettingsMetadataRead metadata)
        {
            if (deviceSettingMetadata.ContainsKey(metadata.DeviceId))
            {
                deviceSettingMetadata[metadata.DeviceId] = metadata;
            }
            else
            {
                deviceSettingMetadata.TryAdd(metadata.DeviceId, metadata);
            }
            // Each metadata read, including a repeat for the same device, re-runs the battery
            // request logic.
            TryGetInitialBatteryData(metadata.DeviceId);
        }
    }
}
