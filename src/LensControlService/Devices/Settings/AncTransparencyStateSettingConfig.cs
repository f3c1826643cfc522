/*
 * Reacts to a change of the combined ANC/transparency state by rereading the device's ANC Mode and
 * Transparency Mode settings and raising derived setting-changed notifications for them. It picks
 * an advanced or a standard variant from how many possible values those two settings offer, and
 * raises the pair of variants only when both could be built. It then raises an "Off" copy of
 * whichever mode the new state did not select. The changed setting itself is returned unchanged.
 */
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// This setting emulates the behavior of APIs for controlling ANC Mode and Transparency Mode using ANC Transparency State.
/// On a change, the ANC Mode and Transparency Mode settings are updated to their advanced or standard variations.
/// </summary>
internal class AncTransparencyStateSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncTransparencyStateSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, null)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        // Both reads go to the device's primary connection and finish before any notification is
        // raised.
        var existingAncModeSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
        var existingTransparencySetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode", CancellationToken.None);
        // The advanced branch runs only when neither setting has exactly two possible values. For
        // example, ANC Mode with Standard/Off (two values) sends control to the standard branch
        // even if Transparency Mode has more values.
        if (existingAncModeSetting.Meta.PossibleValues.Count != 2 && existingTransparencySetting.Meta.PossibleValues.Count != 2)
        {
            // advanced mode behavior
            var existingAncModeSettingAdvancedVariation = TrySwitchingToAdvancedMode(existingAncModeSetting, changedSetting.ValueEnum, "Anc Mode Active", true);
            var existingTransparencySettingAdvancedVariation = TrySwitchingToAdvancedMode(existingTransparencySetting, changedSetting.ValueEnum, "Transparency Mode Active", true);
            // Notifications are raised as a pair: if either variant could not be built, neither is
            // sent, so subscribers never see one mode updated without the other.
            if (existingAncModeSettingAdvancedVariation != null && existingTransparencySettingAdvancedVariation != null)
            {
                InvokeSettingChanged(existingAncModeSettingAdvancedVariation);
                InvokeSettingChanged(existingTransparencySettingAdvancedVariation);
            }
        }
        else
        {
            // standard mode behavior
            var existingAncModeSettingStandardBoolVariation = TryConvertValueEnumToBoolInSetting(existingAncModeSetting, changedSetting.ValueEnum, "Anc Mode Active", true, "Standard", "Off");  // note: ANC standard mode depends on the "Standard" constant
            var existingTransparencySettingStandardBool = TryConvertValueEnumToBoolInSetting(existingTransparencySetting, changedSetting.ValueEnum, "Transparency Mode Active", false, "Environment", "Off");
            if (existingAncModeSettingStandardBoolVariation != null && existingTransparencySettingStandardBool != null)
            {
                InvokeSettingChanged(existingAncModeSettingStandardBoolVariation);
                InvokeSettingChanged(existingTransparencySettingStandardBool);
            }
        }
        // This runs after either branch. The with expressions copy the fetched settings rather
        // than altering them. A state of "Anc Mode Active" reports Transparency Mode as Off,
        // "Transparency Mode Active" reports ANC Mode as Off, and any other state adds nothing
        // here.
        if (changedSetting.ValueEnum == "Anc Mode Active")
        {
            existingTransparencySetting = existingTransparencySetting with { ValueEnum = "Off" };
            InvokeSettingChanged(existingTransparencySetting);
        }
        else if (changedSetting.ValueEnum == "Transparency Mode Active")
        {
            existingAncModeSetting = existingAncModeSetting with { ValueEnum = "Off" };
            InvokeSettingChanged(existingAncModeSetting);
        }
        return changedSetting;
    }
}
