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
/// This setting represents the possible ANC Mode settings implemented through a dropdown menu.
/// Changes of this setting are converted to the standard bool version or to the advanced mode versions of the ANC and Transparency settings.
/// </summary>
internal class AncModeSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
        var convertedToStandardModeSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, true, "Standard", "Off"); // note: standard mode toggle on apis/UIs depends on the "Standard" constant
        var switchedToAdvancedModeSetting = await TrySwitchingToAdvancedModeAsync(existingSetting, device, convertedToStandardModeSetting == null);
        return existingSetting;
    }

    public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        // The enum setting stays in the list. The standard bool variant is added when conversion
        // succeeds, otherwise the advanced variant, and nothing is added when both fail or the
        // setting is absent.
        var existingSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (existingSetting != null)
        {
            var newSetting = await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, true, "Standard", "Off") // note: standard mode toggle on apis/UIs depends on the "Standard" constant
                ?? await TrySwitchingToAdvancedModeAsync(existingSetting, device, true);
            if (newSetting != null)
            {
                existingSettings.Add(newSetting);
            }
        }
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        // Standard mode is tried first; when it yields a bool variant, that variant is raised and
        // the advanced path is skipped entirely.
        var existingEnumSettingVariation = await TryConvertValueEnumToBoolInSettingAsync(changedSetting, device, true, "Standard", "Off"); // note: the standard mode - advanced mode switching depends on the "Standard" constant
        if (existingEnumSettingVariation != null)
        {
            InvokeSettingChanged(existingEnumSettingVariation);
            return changedSetting;
        }
        // Advanced mode needs the current ANC Transparency State from the device; if the state is
        // missing, null is passed on to the conversion.
        var ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State", CancellationToken.None);

        // this creates the advanced mode version of this setting
        var existingBoolSettingAdvancedVariation = TrySwitchingToAdvancedMode(
            changedSetting,
            ancTransparencyStateSetting?.ValueEnum,
            null,
            true
        );

        var existingTransparencySetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);

        // this creates the advanced mode version of transparency setting
        var existingTransparencySettingAdvancedVariation = TrySwitchingToAdvancedMode(existingTransparencySetting, ancTransparencyStateSetting?.ValueEnum, "Transparency Mode Active", true);
        // Both variants must exist before either is raised, so listeners never see only one of the
        // pair. Transparency is raised before ANC.
        if (existingTransparencySettingAdvancedVariation != null && existingBoolSettingAdvancedVariation != null)
        {
            InvokeSettingChanged(existingTransparencySettingAdvancedVariation);
            InvokeSettingChanged(existingBoolSettingAdvancedVariation);
        }
        return changedSetting;
    }
}
