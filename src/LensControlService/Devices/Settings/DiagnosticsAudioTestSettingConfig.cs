/*
 * Offers a diagnostics audio-test setting. UpdateSettingList adds it by name only to huddle camera
 * lists, while GetAsync returns it with value true for any device.
 */
using LensControlService.BraroRa;
using DeviceType = LensControlService.Utilities.DeviceType;

namespace LensControlService.Devices.Settings
{
    internal class DiagnosticsAudioTestSettingConfig : SettingConfigBase
    {
        public DiagnosticsAudioTestSettingConfig(string settingName) : base(settingName)
        {
        }

        public override async Task<Setting> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            // The task completes immediately, and the device is not read.
            return await Task.FromResult(new Setting
            {
                Name = SettingName,
                Value = true
            });
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            if (device.DeviceType == DeviceType.HuddleCamera)
            {
                existingSettings.Add(new Setting
                {
                    Name = SettingName
                });
            }
        }
    }
}
