/*
 * Three records group device settings by area (management, display and application widgets) for
 * exchange as JSON. Each property carries a snake_case JSON name and a readable SettingName label.
 * It is left out of serialized output when null, so a record can hold only the settings that are
 * present. Properties are init-only, so a record is filled once when it is created. Two-state
 * settings use BaseBoolProperty; all other settings use BaseStringProperty.
 */
using Destructurama.Attributed;
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Holds the telemetry report switch, the report server address and the preload flag.
/// </summary>
public record ManagementSchema
{
    /// <summary>
    /// WhenWritingNull means an unset ReportsEnabled produces no "reports_enabled" key at all,
    /// rather than a key with a null value.
    /// </summary>
    [SettingName(Name = "Telemetry Reports Enabled")]
    [property: JsonPropertyName("reports_enabled"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty ReportsEnabled { get; init; }

    /// <summary>
    /// The server URL is kept as a string property, and no URL format is checked here.
    /// </summary>
    [SettingName(Name = "Telemetry Reports Server URL")]
    [property: JsonPropertyName("reports_server"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty ReportsServer { get; init; }

    [SettingName(Name = "Preload")]
    [property: JsonPropertyName("preload"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty Preload { get; init; }
}
/// <summary>
/// Holds display settings; any mix of them may be null and skipped when writing.
/// </summary>
public record DisplaySchema
{
    [SettingName(Name = "Display Auto Switch Input Source")]
    [property: JsonPropertyName("auto_switch_input_source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty InputAutoSwitch { get; init; }

    [SettingName(Name = "Display Hot Plug Detection")]
    [property: JsonPropertyName("hot_plug_detection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty HotPlugDetection { get; init; }

    /// <summary>
    /// Volume is a string property, so no numeric range is enforced at this level.
    /// </summary>
    [SettingName(Name = "Display Speaker Volume")]
    [property: JsonPropertyName("speaker_volume"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty SpeakerVolume { get; init; }

    [SettingName(Name = "Display Speaker Mute")]
    [property: JsonPropertyName("speaker_mute"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty SpeakerMute { get; init; }

    /// <summary>
    /// Power consumption and backlight hours are string properties like the other non-boolean
    /// values.
    /// </summary>
    [SettingName(Name = "Display Power Consumption")]
    [property: JsonPropertyName("power_consumption"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty PowerConsumption { get; init; }

    [SettingName(Name = "Display Backlight Hours")]
    [property: JsonPropertyName("backlight_hours"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty BacklightHours { get; init; }

    [SettingName(Name = "Display Disable Display Camera")]
    [property: JsonPropertyName("disable_display_camera"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty DisableDisplayCamera { get; init; }

    [SettingName(Name = "Display Conferencing Mode")]
    [property: JsonPropertyName("conferencing_mode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty ConferencingMode { get; init; }

    [SettingName(Name = "Display AI Noise Cancellation")]
    [property: JsonPropertyName("ai_noise_cancellation"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty AINoiseCancellation { get; init; }

    [SettingName(Name = "Display Disable Display Speaker")]
    [property: JsonPropertyName("disable_display_speaker"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty DisableDisplaySpeaker { get; init; }

    /// <summary>
    /// The SettingName label and the JSON name differ, so each must be matched on its own when the
    /// property is looked up.
    /// </summary>
    [SettingName(Name = "Display Resolution and Refresh Rate Cloud")]
    [property: JsonPropertyName("display_resolution_refresh_rate"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty ResolutionRefreshRate { get; init; }

}

/// <summary>
/// Holds the switches for the calendar and wellbeing widgets.
/// </summary>
public record ApplicationManagementSchema
{
    [SettingName(Name = "Enable Calendar Widget")]
    [property: JsonPropertyName("enable_calendar_widget"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty EnableCalendarWidget { get; init; }

    [SettingName(Name = "Enable Wellbeing Widget")]
    [property: JsonPropertyName("enable_wellbeing_widget"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty EnableWellbeingWidget { get; init; }

}
