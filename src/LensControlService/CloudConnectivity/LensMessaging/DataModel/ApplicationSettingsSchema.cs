/*
 * Maps application settings to a JSON object with snake_case keys, and tags each setting with a
 * second name through the SettingName attribute. Every property is nullable and is left out of the
 * output when null, so an instance can carry any subset of the thirteen settings, from none to
 * all. Twelve settings are boolean-valued and the language setting is string-valued. Properties
 * are init-only, so changing a setting means building a new instance, for example with a with
 * expression.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Being a record, two instances compare equal when each pair of corresponding properties
    /// compares equal under the default equality of their types.
    /// </summary>
    public record ApplicationSettingsSchema
    {
        /// <summary>
        /// The JSON key says launch_studio_on_startup while the property and SettingName say
        /// LaunchOnStartup, so a rename on one side has to be matched on the other by hand.
        /// </summary>
        [JsonPropertyName("launch_studio_on_startup")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "LaunchOnStartup")]
        public BaseBoolProperty? LaunchOnStartup { get; init; }

        [JsonPropertyName("launch_application_minimized")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "LaunchMinimized")]
        public BaseBoolProperty? LaunchMinimized { get; init; }

        [JsonPropertyName("allow_desktop_notifications_and_device_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "AllowNotification")]
        public BaseBoolProperty? AllowNotification { get; init; }

        [JsonPropertyName("wellbeing_enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Wellbeing")]
        public BaseBoolProperty? Wellbeing { get; init; }

        [JsonPropertyName("hydration_enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Hydration")]
        public BaseBoolProperty? Hydration { get; init; }

        /// <summary>
        /// All three names differ here: the property is MovementEnabled, the JSON key is
        /// movement_enabled and the SettingName is VisionBreak, so searching by one of them will
        /// not find the others.
        /// </summary>
        [JsonPropertyName("movement_enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "VisionBreak")]
        public BaseBoolProperty? MovementEnabled { get; init; }

        [JsonPropertyName("device_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "DeviceAlerts")]
        public BaseBoolProperty? DeviceAlerts { get; init; }

        [JsonPropertyName("device_charging_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "DeviceAlertsDeviceCharging")]
        public BaseBoolProperty? DeviceAlertsDeviceCharging { get; init; }

        [JsonPropertyName("device_mute_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "DeviceAlertsMute")]
        public BaseBoolProperty? DeviceAlertsMute { get; init; }

        [JsonPropertyName("device_battery_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "DeviceAlertsBatteryLow")]
        public BaseBoolProperty? DeviceAlertsBatteryLow { get; init; }

        [JsonPropertyName("device_software_update_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "DeviceAlertsDeviceSoftwareUpdate")]
        public BaseBoolProperty? DeviceAlertsDeviceSoftwareUpdate { get; init; }

        [JsonPropertyName("app_software_update_alerts")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "AppSoftwareUpdate")]
        public BaseBoolProperty? AppSoftwareUpdate { get; init; }

        /// <summary>
        /// This is the only string-valued setting; when it is null, no app_language key is written
        /// at all.
        /// </summary>
        [JsonPropertyName("app_language")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [SettingName(Name = "Language")]
        public BaseStringProperty? Language { get; init; }
    }
}
