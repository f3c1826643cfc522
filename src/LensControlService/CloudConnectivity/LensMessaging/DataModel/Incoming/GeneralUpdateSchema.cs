/*
 * Describes an incoming general settings update as a record of string values. Each value defaults
 * to empty, so a key missing from the message leaves an empty string rather than null. Some
 * properties bind to explicit snake_case JSON keys and carry a SettingName label, while the rest
 * bind by their own property name.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

using System.Text.Json.Serialization;

public record GeneralUpdateSchema
{
    [JsonPropertyName("participant_count")]
    public string ParticipantCount { get; init; } = string.Empty;

    [JsonPropertyName("battery_status_alert")]
    [SettingName(Name = "Battery Status On/Off")]
    public string BatteryStatusAlert { get; init; } = string.Empty;

    /// <summary>
    /// This property has no JsonPropertyName, so, like those after it without one, it binds by its
    /// C# name under the serializer's options.
    /// </summary>
    public string NTPMode { get; init; } = string.Empty;

    public string NTPServer { get; init; } = string.Empty;

    public string EnableBluetooth { get; init; } = string.Empty;

    public string EnableBluetoothRemoteControl { get; init; } = string.Empty;

    public string BluetoothAutoconnect { get; init; } = string.Empty;

    public string DeviceCountry { get; init; } = string.Empty;

    public string DeviceInfoSoftwareVersion { get; init; } = string.Empty;

    public string DeviceInfoSerialNumber { get; init; } = string.Empty;

    public string DeviceInfoName { get; init; } = string.Empty;

    public string DeviceInfoModel { get; init; } = string.Empty;

    [JsonPropertyName("sensor_settings_enabled")]
    [SettingName(Name = "Wearing Sensor")]
    public string WearingSensor { get; init; } = string.Empty;

    [JsonPropertyName("restore_defaults")]
    [SettingName(Name = "Restore Defaults")]
    public string RestoreDefault { get; init; } = string.Empty;

    /// <summary>
    /// Unlike its siblings, this property has a setter rather than init, so it can still be changed
    /// after the record is built.
    /// </summary>
    [JsonPropertyName("do_not_disturb")]
    [SettingName(Name = "Do Not Disturb")]
    public string DoNotDisturb { get; set; } = string.Empty;

    [JsonPropertyName("front_led_indicator")]
    [SettingName(Name = "LED Base Enable")]
    public string LEDBaseEnable { get; init; } = string.Empty;
}
