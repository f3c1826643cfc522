/*
 * For huddle cameras, replaces the original camera setting in a settings list with a setting under
 * a new name that keeps the value. If DependentSettingName is also in the list, the new name is
 * RenamedSettingName; otherwise it is DefaultCameraSettingName. Lists for other device types, and
 * lists without the original setting, are left untouched.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using DeviceType = LensControlService.Utilities.DeviceType;

namespace LensControlService.Devices.Settings
{
    internal class DependentCameraBasicSettingConfigBase : DependentCameraSettingConfigBase
    {
        public DependentCameraBasicSettingConfigBase(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
        {
            SettingName = settingName;
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            if (!existingSettings.Exists(x => x.Name == OriginalCameraSettingName))
            {
                return;
            }

            if (device.DeviceType != DeviceType.HuddleCamera)
            {
                return;
            }

            // Example with FactoryResetSettingConfig: a list holding "Factory Reset" and "Simple
            // Password Value" gets "Admin Restore Defaults"; without the password entry it gets
            // "Restore Defaults".
            if (existingSettings.Exists(x => x.Name == DependentSettingName))
            {
                ReplaceMetadataSetting(existingSettings, RenamedSettingName);
            }
            else
            {
                ReplaceMetadataSetting(existingSettings, DefaultCameraSettingName);
            }
        }

        private void ReplaceMetadataSetting(List<Setting> existingSettings, string newSettingName)
        {
            var defaultSetting = existingSettings.FirstOrDefault(x => x.Name == OriginalCameraSettingName);
            // The replacement has only Name and Value, so the original's Meta is not carried over.
            var defaultRestoreDefaultsSetting = new Setting()
            {
                Name = newSettingName,
                Value = defaultSetting?.Value
            };
            // RemoveAll removes every entry with the original name, not just the first.
            existingSettings.RemoveAll(x => x.Name == OriginalCameraSettingName);
            existingSettings.Add(defaultRestoreDefaultsSetting);
        }
    }
}
