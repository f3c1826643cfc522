/*
 * Provides the provider half of "Custom Button", built by CreateVirtualSettingForProvidersOnly,
 * when that setting offers the app option. SetAsync maps the virtual "Other Providers" choice to a
 * concrete "Custom Button" value, works it out once per instance and caches it in
 * defaultValueForOtherProvider, then writes to "Custom Button".
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal class CustomButtonProviderSettingConfig : CustomButtonSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        /// <summary>
        /// The value is filled on the first SetAsync and never reset, so later changes to the
        /// device's default or possible values do not affect it for this instance.
        /// </summary>
        private string? defaultValueForOtherProvider;

        public CustomButtonProviderSettingConfig(string settingName, IDeviceOperations deviceOperations)
            : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
            if (customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                return CreateVirtualSettingForProvidersOnly(customButtonSetting);
            }

            // Devices without the app option keep the base class result.
            return await base.GetAsync(deviceId, device);
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
            if (customButtonSetting is not null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                existingSettings.Add(CreateVirtualSettingForProvidersOnly(customButtonSetting));
            }
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, CancellationToken cancellationToken)
        {
            if (defaultValueForOtherProvider is null)
            {
                var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
                // If the device default is the app option or blank, "Hold/Resume Call" is
                // preferred, then the first value that is not the app option (null if there is
                // none); otherwise the device default is used. Example: default "Redial" gives
                // "Redial". A blank default with [app, "Mute"] gives "Mute".
                if (customButtonSetting.Meta.DefaultEnumValue == "Microsoft Teams" || string.IsNullOrWhiteSpace(customButtonSetting.Meta.DefaultEnumValue))
                {
                    defaultValueForOtherProvider = customButtonSetting.Meta.PossibleValues.Contains("Hold/Resume Call")
                        ? "Hold/Resume Call"
                        : customButtonSetting.Meta.PossibleValues.FirstOrDefault(x => x != "Microsoft Teams");
                }
                else
                {
                    defaultValueForOtherProvider = customButtonSetting.Meta.DefaultEnumValue;
                }
            }

            // Only the exact string "Other Providers" is translated. Any other value, including
            // the app option, is passed through.
            var settingData = data with
            {
                SettingName = "Custom Button",
                SettingValue = data.SettingValue?.ToString() == "Other Providers" ? defaultValueForOtherProvider : data.SettingValue
            };

            await deviceOperations.SetSettingAsync(settingData, cancellationToken);
            return true;
        }
    }
}
