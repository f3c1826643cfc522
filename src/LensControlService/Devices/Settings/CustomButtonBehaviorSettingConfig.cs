/*
 * Provides the behavior half of the device's "Custom Button" setting, built by the base
 * CreateVirtualSettingForBehaviorOnly, whenever that setting offers the app option (the
 * PossibleValues entry checked here). Otherwise it falls back to the base GetAsync. Writes are
 * redirected to "Custom Button".
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal class CustomButtonBehaviorSettingConfig : CustomButtonSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public CustomButtonBehaviorSettingConfig(string settingName, IDeviceOperations deviceOperations)
            : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            Setting? customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
            // The null-conditional chain turns a missing setting, Meta or list into null, which
            // the next line treats as false.
            var customButtonContainsTeamsOption = customButtonSetting?.Meta?.PossibleValues?.Contains("Microsoft Teams");
            if (customButtonContainsTeamsOption ?? false)
            {
                // The setting cannot be null here, because the check only passes when it exists.
                return CreateVirtualSettingForBehaviorOnly(customButtonSetting!);
            }

            // Devices without the app option keep whatever the base class produces.
            return await base.GetAsync(deviceId, device);
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
            if (customButtonSetting is not null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                // The setting is appended without checking whether an entry with this name is
                // already in the list.
                existingSettings.Add(CreateVirtualSettingForBehaviorOnly(customButtonSetting));
            }
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, CancellationToken cancellationToken)
        {
            // Only the target name changes; the request value is forwarded unchanged to "Custom
            // Button".
            var settingData = data with { SettingName = "Custom Button" };
            await deviceOperations.SetSettingAsync(settingData, cancellationToken);
            return true;
        }
    }
}
