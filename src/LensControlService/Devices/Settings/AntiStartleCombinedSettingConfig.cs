/*
 * Presents the device's two anti-startle settings, "Anti Startle" and "Anti-Startle", as one
 * combined setting. Reads build the combined setting from both real settings through the base
 * class helper. List updates swap the two real entries for it. Writes translate one combined value
 * into a value for each real setting and send both.
 */
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// This setting combines the standard Anti Startle setting ("Anti Startle") and the enhanced setting ("Anti-Startle") into a single setting.
/// Setting values are mapped to the values of both real settings when setting.
/// </summary>
internal class AntiStartleCombinedSettingConfig : AntiStartleSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AntiStartleCombinedSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
        var enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);

        return CreateCombinedAntiStartleSetting(standardSetting, enhancedSetting);
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // SingleOrDefault throws if the list holds the same name twice. A missing entry yields
        // null, which is passed on to the combine helper.
        var existingStandardSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti Startle");
        var existingEnhancedSetting = existingSettings.SingleOrDefault(x => x.Name == "Anti-Startle");
        var newSetting = CreateCombinedAntiStartleSetting(existingStandardSetting, existingEnhancedSetting);

        // The list is changed only when both real settings were present and a combined setting was
        // built; otherwise it keeps its original entries.
        if (newSetting != null && existingStandardSetting != null && existingEnhancedSetting != null)
        {
            existingSettings.Add(newSetting);
            existingSettings.Remove(existingStandardSetting);
            existingSettings.Remove(existingEnhancedSetting);
        }
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        var valueString = data.SettingValue?.ToString();
        // Empty values and values missing from the map return false before anything is written to
        // the device.
        if (!string.IsNullOrEmpty(valueString) && AntiStartleCombinedToRealSettingMap.TryGetValue(valueString, out var realSettingsValues))
        {
            var dataStandardSetting = data with
            {
                SettingName = "Anti Startle",
                SettingValue = realSettingsValues.Standard
            };

            var dataEnhancedSetting = data with
            {
                SettingName = "Anti-Startle",
                SettingValue = realSettingsValues.Enhanced
            };

            // The standard setting is written before the enhanced one. If the first call throws,
            // the second is not attempted and the exception leaves this method.
            await deviceOperations.SetSettingAsync(dataStandardSetting, cancellationToken);
            await deviceOperations.SetSettingAsync(dataEnhancedSetting, cancellationToken);

            return true;
        }
        else
        {
            return false;
        }
    }
}
