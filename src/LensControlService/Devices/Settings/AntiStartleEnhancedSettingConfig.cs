using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Enhanced Anti Startle setting. It is hidden when the standard "Anti Startle" setting is also available,
/// in which case changes are reported through the combined Anti Startle setting.
/// </summary>
internal class AntiStartleEnhancedSettingConfig : AntiStartleSettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AntiStartleEnhancedSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // This read is outside the try so its failure propagates. Only a failing standard lookup
        // is ignored, and in that case the enhanced setting is still returned.
        var enhancedSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);
        try
        {
            var standardSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti Startle", CancellationToken.None);
            if (standardSetting != null && enhancedSetting != null)
            {
                // note: if both standard and enhanced settings are available, we want to skip this setting
                // catch part is to not prevent this setting from appearing if getting standard setting fails
                return null;
            }
        }
        catch { }
        return enhancedSetting;
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            // When combining, standard comes first and the changed enhanced setting second. If the
            // result is null or either step throws, the base handling of the changed setting is
            // used instead.
            var standardSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti Startle", CancellationToken.None);
            var combinedAntiStartleSetting = CreateCombinedAntiStartleSetting(standardSetting, changedSetting);
            if (combinedAntiStartleSetting != null)
            {
                return combinedAntiStartleSetting;
            }
        }
        catch { }
        return base.OnSettingChanged(changedSetting, device);
    }
}
