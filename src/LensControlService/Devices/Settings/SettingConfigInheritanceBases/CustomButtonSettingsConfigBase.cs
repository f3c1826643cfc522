/*
 * Splits one custom-button setting into two virtual settings. The behavior setting lists every
 * value except "Microsoft Teams". The provider setting chooses between "Microsoft Teams" and
 * "Other Providers". Both treat a setting whose only possible value is "Microsoft Teams" as locked
 * to that provider.
 */
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings.SettingConfigInheritanceBases;

internal class CustomButtonSettingsConfigBase : SettingConfigBase
{
    public CustomButtonSettingsConfigBase(string settingName) : base(settingName)
    {
    }

    /// <summary>
    /// The default is "Hold/Resume Call" if offered, otherwise the original default unless it is
    /// the Teams value, otherwise the first remaining value. That last choice is null when Teams
    /// was the only option. A current value of Teams is replaced by this default, and the behavior
    /// setting is hidden whenever Teams is selected or locked.
    /// </summary>
    protected Setting? CreateVirtualSettingForBehaviorOnly(Setting setting)
    {
        var teamsDetected = MicrosoftTeamsDetected(setting);
        var possibleValues = setting.Meta.PossibleValues.Where(value => value != "Microsoft Teams").ToList();
        string defaultEnum;
        if (possibleValues.Contains("Hold/Resume Call"))
        {
            defaultEnum = "Hold/Resume Call";
        }
        else if (setting.Meta.DefaultEnumValue is not null && setting.Meta.DefaultEnumValue != "Microsoft Teams")
        {
            defaultEnum = setting.Meta.DefaultEnumValue;
        }
        else
        {
            defaultEnum = possibleValues.FirstOrDefault()!;
        }

        return setting with
        {
            Name = "Custom Button Behavior",
            Value = setting.ValueEnum != "Microsoft Teams" ? setting.Value : defaultEnum,
            ValueEnum = setting.ValueEnum != "Microsoft Teams" ? setting.ValueEnum : defaultEnum,
            Meta = setting.Meta with
            {
                DefaultValue = defaultEnum,
                DefaultEnumValue = defaultEnum,
                PossibleValues = possibleValues,
                Visible = setting.ValueEnum != "Microsoft Teams" && !teamsDetected,
            }
        };
    }

    protected Setting? CreateVirtualSettingForProvidersOnly(Setting setting)
    {
        var teamsDetected = MicrosoftTeamsDetected(setting);
        // When Teams is the only option, the provider setting shows Teams and is disabled, so it
        // cannot be switched. Otherwise it reflects the current value and stays editable.
        var sValue = (setting.ValueEnum == "Microsoft Teams" || teamsDetected) ? "Microsoft Teams" : "Other Providers";

        return setting with
        {
            Name = "Custom Button Provider",
            Value = sValue,
            ValueEnum = sValue,
            Meta = setting.Meta with
            {
                DefaultValue = "Microsoft Teams",
                DefaultEnumValue = "Microsoft Teams",
                PossibleValues = ["Microsoft Teams", "Other Providers"],
                Visible = true,
                Enabled = !teamsDetected,
            }
        };
    }

    private bool MicrosoftTeamsDetected(Setting setting)
    {
        return setting.Meta.PossibleValues.Count == 1 && setting.Meta.PossibleValues.Contains("Microsoft Teams");
    }
}
