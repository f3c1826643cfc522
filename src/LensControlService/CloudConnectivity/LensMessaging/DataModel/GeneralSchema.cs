/*
 * Describes the general device settings that are serialized as JSON for Lens Cloud. Each property
 * is mapped to a snake_case field name and tagged with a display setting name. Properties left
 * null are dropped from the output, so a report carries only the settings that were filled in.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>The general device settings reported to Lens Cloud; the outgoing twin of <see cref="Incoming.GeneralUpdateSchema"/>.</summary>
public record GeneralSchema
{
    /// <summary>
    /// Several JSON names differ from the C# names (sensor_settings_enabled for WearingSensor,
    /// front_led_indicator for LEDBaseEnable). Renaming a property therefore leaves the wire format
    /// unchanged, while changing a JsonPropertyName changes it.
    /// </summary>
    [JsonPropertyName("battery_status_alert")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Battery Status On/Off")]
    public BaseStringProperty? BatteryStatusAlert { get; init; }

    [JsonPropertyName("sensor_settings_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Wearing Sensor")]
    public BaseStringProperty? WearingSensor { get; init; }

    [JsonPropertyName("restore_defaults")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Restore Defaults")]
    public BaseStringProperty? RestoreDefault { get; init; }

    [JsonPropertyName("do_not_disturb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Do Not Disturb")]
    public BaseStringProperty? DoNotDisturb { get; init; }

    [JsonPropertyName("front_led_indicator")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "LED Base Enable")]
    public BaseStringProperty? LEDBaseEnable { get; init; }
}
