/*
 * Decides, every 600 seconds, whether a device's attached peripherals have changed, and builds the
 * event that reports the change. The peripherals come from a named entry in the setting's value
 * compound, which is deserialized from JSON into a list. ShouldSendUpdate compares the new and old
 * lists and caches the event it prepares. GetSettingUpdatedEvent then reads that cache, so it must
 * be called after ShouldSendUpdate for the same setting.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LensControlService.Events;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceSettingsMonitor.SettingsMonitors
{
    internal class DevicePeripheralsMonitor:SettingMonitorBase
    {
        [SetsRequiredMembers]
        public DevicePeripheralsMonitor()
        {
            this.SettingName = "Device Info";
            this.MonitorFrequencySeconds = 600;
        }
        private BusListSettingsValueCompound? GetDevices(Setting? settingValue)
        {
            if (settingValue == null)
            {
                return null;
            }
            // First throws if the compound exists but holds no entry with this name.
            return settingValue.ValueCompound?.First(s => s.Name == "Device Info Peripherals All Devices");

        }

        private List<DeviceAttachedPeripheral> GetAttachedPeripherals(Setting? settingValue)
        {
            var valueJson = this.GetDevices(settingValue)?.Value;
            // A missing setting, missing entry or non-JSON value yields an empty list, so the
            // comparison never sees null.
            if (valueJson is not JsonElement element)
                return new List<DeviceAttachedPeripheral>();
            return JsonSerializer.Deserialize<List<DeviceAttachedPeripheral>>(element) ?? new List<DeviceAttachedPeripheral>();
        }
        private static DeviceAttachedPeripheralsChanged PrepareEvent(List<DeviceAttachedPeripheral> newDevices, List<DeviceAttachedPeripheral> oldDevices)
        {
            return new DeviceAttachedPeripheralsChanged() { NewDevices = newDevices, OldDevices = oldDevices };
        }
        DeviceAttachedPeripheralsChanged cachedEvent = new DeviceAttachedPeripheralsChanged();
        private readonly ConditionalWeakTable<Setting, DeviceAttachedPeripheralsChanged> cachedEvents = new ConditionalWeakTable<Setting, DeviceAttachedPeripheralsChanged>();
        public override bool ShouldSendUpdate(Setting? newSettingValue, Setting? oldSettingValue)
        {
            var newDevices = this.GetAttachedPeripherals(newSettingValue);
            var oldDevices = this.GetAttachedPeripherals(oldSettingValue);
            var result = true;
            // The lists match when their counts are equal and every new device is in the old list,
            // so order is ignored: [A,B] against [B,A] sends no update.
            if (newDevices.Count != oldDevices.Count)
                result = false;
            else if (newDevices.Count > 0)
            {
                foreach (var device in newDevices)
                {
                    result = result && oldDevices.Contains(device);
                }
            }

            // An unchanged list caches an empty event rather than the lists.
            var preparedEvent = result ? new DeviceAttachedPeripheralsChanged() : PrepareEvent(newDevices, oldDevices);
            cachedEvent = preparedEvent;
            if (newSettingValue != null)
                cachedEvents.AddOrUpdate(newSettingValue, preparedEvent);
            return !result;
        }

        public override IEvent GetSettingUpdatedEvent(DeviceData device, Setting? newSettingValue)
        {
            // The lookup is keyed by the Setting instance; when none is found, the event from the
            // latest ShouldSendUpdate call is used.
            var preparedEvent = newSettingValue != null && this.cachedEvents.TryGetValue(newSettingValue, out var found) ? found : this.cachedEvent;
            return preparedEvent with { DeviceId = device.LensDeviceId, Mac = device.LensDeviceId };
        }
    }
}
