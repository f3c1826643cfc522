/*
 * Merges two boolean device settings, Standard and Enhanced, into one three-value enum setting
 * named "Anti Startle 2" and keeps the mapping in both directions. The real-to-combined map is
 * built by inverting the combined-to-real map, so both translations come from the same table.
 */
using System.Collections.Immutable;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

internal class AntiStartleSettingsConfigBase : SettingConfigBase
{
    private const string AntiStartleCombinedDefaultValue = "Standard";

    public AntiStartleSettingsConfigBase(string settingName) : base(settingName)
    {
    }

    /// <summary>
    /// Returns null if either input is null. The pair (false, true) has no map entry. That pair, or
    /// a null ValueBool on either side, leaves the value null while the metadata is still built.
    /// </summary>
    protected Setting? CreateCombinedAntiStartleSetting(Setting standardSetting, Setting enhancedSetting)
    {
        if (standardSetting != null && enhancedSetting != null)
        {
            string? trueOrFalse = null;
            if (standardSetting.ValueBool != null && enhancedSetting.ValueBool != null)
            {
                _ = AntiStartleRealToCombinedSettingMap.TryGetValue((standardSetting.ValueBool.Value, enhancedSetting.ValueBool.Value), out trueOrFalse);
            }

            return new Setting
            {
                Name = "Anti Startle 2",
                Value = trueOrFalse,
                ValueEnum = trueOrFalse,
                Meta = new BusListSettingsMetadata
                {
                    Type = "enum",
                    DefaultValue = AntiStartleCombinedDefaultValue,
                    DefaultEnumValue = AntiStartleCombinedDefaultValue,
                    PossibleValues = [
                        "Off",
                        AntiStartleCombinedDefaultValue,
                        "Enhanced",
                    ]
                }
            };
        }

        return null;
    }

    protected static readonly ImmutableDictionary<string, (bool Standard, bool Enhanced)> AntiStartleCombinedToRealSettingMap = ImmutableDictionary.CreateRange(new[]
    {
        KeyValuePair.Create("Off", (false, false)),
        KeyValuePair.Create(AntiStartleCombinedDefaultValue, (true, false)),
        KeyValuePair.Create("Enhanced", (true, true)),
    });

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below the map it inverts.
    /// The inversion works only because the three tuples are distinct.
    /// </summary>
    protected static readonly ImmutableDictionary<(bool Standard, bool Enhanced), string> AntiStartleRealToCombinedSettingMap = AntiStartleCombinedToRealSettingMap.ToImmutableDictionary(i => i.Value, i => i.Key);
}
