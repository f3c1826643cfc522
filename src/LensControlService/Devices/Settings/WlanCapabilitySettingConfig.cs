/*
 * For devices of type dwca, makes sure the settings list contains a "WiFi Available SSID Info"
 * entry that carries only its name.
 */
using LensControlService.Devices.Device;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

internal class WlanCapabilitySettingConfig : SettingConfigBase
{
    public WlanCapabilitySettingConfig(string settingName) : base(settingName)
    {
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (device.DeviceType == DeviceType.dwca)
        {
            // The name check stops repeated calls from adding duplicates; devices of other types
            // are left unchanged.
            if (!existingSettings.Any(setting => setting.Name == "WiFi Available SSID Info"))
            {
                existingSettings.Add(new Setting() { Name = "WiFi Available SSID Info" });
            }
        }
    }
}
