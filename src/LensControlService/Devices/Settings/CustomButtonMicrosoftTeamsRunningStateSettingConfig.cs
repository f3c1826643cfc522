/*
 * Derives a bool setting from the possible values of "Custom Button". When the app option is
 * present, the value is true only if that option is the sole possible value. GetAsync reads the
 * device, and UpdateSettingList works from the given list; neither adds anything when the option
 * is absent.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal class CustomButtonMicrosoftTeamsRunningStateSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;

        public CustomButtonMicrosoftTeamsRunningStateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Custom Button");
            if (customButtonSetting is not null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                // Example: PossibleValues holding only the app option gives true, while the app
                // option plus "Hold/Resume Call" gives false. No Meta is set on this setting.
                return new Setting
                {
                    Name = SettingName,
                    Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                    ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
                };
            }

            // Without the app option this setting does not exist for the device.
            return null;
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == "Custom Button");
            if (customButtonSetting is not null && customButtonSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                // Without current values only the name is added, so the setting is listed but
                // carries no value.
                if (includesCurrentValues)
                {
                    existingSettings.Add(new()
                    {
                        Name = SettingName,
                        Value = customButtonSetting.Meta.PossibleValues.Count == 1,
                        ValueBool = customButtonSetting.Meta.PossibleValues.Count == 1
                    });
                }
                else
                {
                    existingSettings.Add(new()
                    {
                        Name = SettingName
                    });
                }
            }
        }
    }
}
