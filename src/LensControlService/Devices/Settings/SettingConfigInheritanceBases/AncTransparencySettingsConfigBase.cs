/*
 * Builds companion settings whose availability depends on the device's "ANC Transparency State"
 * setting. The async helpers read that state from the device and pass its value to the synchronous
 * builders. Those builders produce either an "Advanced" copy of a setting or a "Bool" version of a
 * two-value enum setting, and they hide the original by changing its metadata in place.
 * ConvertSettingBackFromBoolToEnumVersion reverses the Bool name and value before a write goes to
 * the device. TrySettingAncTransparencyStateSetting forces the state to the configured value
 * before a child setting is written. Failures inside the builders give null rather than an
 * exception.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

internal class AncTransparencySettingsConfigBase : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// The state value under which derived settings count as enabled or active. When it is null and
    /// no value is passed in, both builders return null.
    /// </summary>
    private readonly string ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;

    public AncTransparencySettingsConfigBase(string settingName, IDeviceOperations deviceOperations, string ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled) 
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled = ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;
    }

    /// <summary>
    /// Reads the state from the device's primary connection bus id without cancellation and passes
    /// it to TrySwitchingToAdvancedMode. Any exception becomes a null result.
    /// </summary>
    protected async Task<Setting?> TrySwitchingToAdvancedModeAsync(Setting setting, IAttachedDevice device, bool visible = true)
    {
        try
        {
            var ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State", CancellationToken.None);

            return TrySwitchingToAdvancedMode(setting, ancTransparencyStateSetting?.ValueEnum, ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled, visible);
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Returns null unless the state is one of the two values accepted by
    /// HasAncTransparencyStateProperValue. Example: setting "X" with ValueEnum "On", state "Anc
    /// Mode Active" and expected value "Anc Mode Active" gives "X Advanced" with Enabled true. With
    /// state "Transparency Mode Active" the copy is still returned, but disabled. A ValueEnum of
    /// "Off" is always disabled.
    /// </summary>
    protected Setting? TrySwitchingToAdvancedMode(Setting setting, string ancTransparencyStateSettingValue, string? settingValueWhenShouldBeEnabled = null, bool visible = true)
    {
        settingValueWhenShouldBeEnabled ??= ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled;

        if (settingValueWhenShouldBeEnabled is null)
        {
            return null;
        }

        try
        {
            if (HasAncTransparencyStateProperValue(ancTransparencyStateSettingValue))
            {
                // Hides the original by mutating its Meta object, so the caller's instance changes
                // as well. A null Meta throws here, and the catch below turns that into null.
                setting.Meta!.Visible = false;

                var advancedSetting = setting with
                {
                    Name = string.Join(' ', [setting.Name, "Advanced"]),
                };

                // The with-copy above is shallow and still shares Meta with the original. Building
                // a fresh Meta here keeps the Visible=false set above on the original only.
                advancedSetting = advancedSetting with { Meta = setting.Meta with { Enabled = setting.ValueEnum != "Off" && ancTransparencyStateSettingValue == settingValueWhenShouldBeEnabled, Visible = visible } };

                return advancedSetting;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Reads the state at the child's path and writes the configured value only when a non-null
    /// current value differs, so a state that already matches causes no write. Unlike the other
    /// helpers, this one lets exceptions propagate. The read ignores the caller's token, while the
    /// write honours it.
    /// </summary>
    protected async Task TrySettingAncTransparencyStateSetting(DeviceSettingRequestData childSettingData, CancellationToken cancellationToken)
    {
        var ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(childSettingData.Path, "ANC Transparency State", CancellationToken.None);

        if (ancTransparencyStateSetting.ValueEnum is not null && ancTransparencyStateSetting.ValueEnum != ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled)
        {
            var requestXml = new DeviceSettingRequestData()
            {
                DeviceType = childSettingData.DeviceType,
                AutoMode = childSettingData.AutoMode,
                Path = childSettingData.Path,
                SettingName = "ANC Transparency State",
                SettingValue = ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled,
            };

            await deviceOperations.SetSettingAsync(requestXml, cancellationToken);
        }
    }

    protected async Task<Setting?> TryConvertValueEnumToBoolInSettingAsync(Setting originalSetting, IAttachedDevice device, bool defaultValue, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        try
        {
            var ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State", CancellationToken.None);
            return TryConvertValueEnumToBoolInSetting(originalSetting, ancTransparencyStateSetting.ValueEnum, ancTransparencyStateSettingDefaultValueWhenThisShouldBeEnabled, defaultValue, enumValueForTrue, enumValueForFalse);
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Converts only an enum whose possible values are exactly the true and false values. Example:
    /// PossibleValues ["On","Off"], ValueEnum "On" and a matching state give "&lt;Name&gt; Bool"
    /// with value true. A non-matching state gives false even though the device reports On. The
    /// original is hidden in place.
    /// </summary>
    protected static Setting? TryConvertValueEnumToBoolInSetting(Setting originalSetting, string? ancTransparencyStateSettingValue, string? stateSettingValueWhenShouldBeActive, bool defaultValue, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        if (stateSettingValueWhenShouldBeActive is null)
        {
            return null;
        }

        var isInActiveState = ancTransparencyStateSettingValue == stateSettingValueWhenShouldBeActive;

        if (originalSetting.Meta.PossibleValues.Count == 2
            && originalSetting.Meta.PossibleValues.Contains(enumValueForTrue)
            && originalSetting.Meta.PossibleValues.Contains(enumValueForFalse))
        {
            var value = originalSetting.ValueEnum == enumValueForTrue && isInActiveState;

            originalSetting.Meta.Visible = false;

            return originalSetting with
            {
                Name = string.Join(' ', [originalSetting.Name, "Bool"]),
                Value = value,
                ValueBool = value,
                ValueEnum = null,
                Meta = originalSetting.Meta with
                {
                    PossibleValues = ["true", "false"],
                    DefaultValue = defaultValue,
                    DefaultBoolValue = defaultValue,
                    DefaultEnumValue = null,
                    Visible = true,
                }
            };
        }

        return null;
    }

    /// <summary>
    /// Turns a "&lt;Name&gt; Bool" request back into the enum setting: "true" maps to
    /// enumValueForTrue and "false" to enumValueForFalse. Every " Bool" in the name is removed. A
    /// null or non-boolean value returns null.
    /// </summary>
    protected static DeviceSettingRequestData? ConvertSettingBackFromBoolToEnumVersion(DeviceSettingRequestData boolSetting, string enumValueForTrue, string enumValueForFalse = "Off")
    {
        if (boolSetting.SettingValue is not null && bool.TryParse(boolSetting.SettingValue.ToString(), out var value))
        {
            var trueOrFalse = value ? enumValueForTrue : enumValueForFalse;

            return boolSetting with
            {
                SettingName = boolSetting.SettingName.Replace(" Bool", ""),
                SettingValue = trueOrFalse,
            };
        }

        return null;
    }

    /// <summary>
    /// Only these two exact state strings allow an Advanced setting; any other state, or null,
    /// gives null.
    /// </summary>
    private static bool HasAncTransparencyStateProperValue(string? value) => value == "Anc Mode Active" || value == "Transparency Mode Active";
}
