/*
 * Describes the shape of an incoming JSON message as records that System.Text.Json can deserialize
 * into. The top-level record holds one nullable section per JSON key, so a message that carries
 * only some sections leaves the others null. The two application records defined here map each
 * snake_case key to a string property and also tag it with a SettingName attribute that gives a
 * second, often differently spelled name. Their values stay raw strings, empty when the key is
 * absent, so turning them into typed settings is left to the code that reads these records.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Init-only properties make each deserialized message immutable, and a consumer tells which
/// sections arrived by checking each property for null.
/// </summary>
public record ValnenexSchema
{
    [JsonPropertyName("software_update")]
    public SoftwareUpdateSchema? SoftwareUpdate { get; init; }
    
    [JsonPropertyName("video")]
    public VideoPolicyUpdates? VideoPolicyUpdates { get; init; }
    
    [JsonPropertyName("display")]
    public DisplayPolicyUpdates? DisplayPolicyUpdates { get; init; }
    
    [JsonPropertyName("audio")]
    public AudioPolicyUpdates? AudioPolicyUpdates { get; init; }
    
    [JsonPropertyName("custom")]
    public CustomPolicyUpdates? CustomPolicyUpdates { get; init; }
    
    [JsonPropertyName("general")]
    public GeneralUpdateSchema? GeneralSettingsPolicyUpdate { get; init; }

    [JsonPropertyName("diagnostics")]
    public DiagnosticsUpdateSchema? DiagnosticsPolicyUpdate { get; init; }

    [JsonPropertyName("provisioning")]
    public ProvisioningServerSchema? ProvisioningUpdates { get; init; } 

    /// <summary>
    /// This section has no JsonPropertyName, so the serializer matches it by its C# name
    /// "NetworkUpdate", shaped by whatever naming policy and case rules the serializer options set.
    /// </summary>
    public NetworkUpdateSchema? NetworkUpdate {get; init;} 

    [JsonPropertyName("call_control")]
    public CallControlUpdate? CallControlUpdates {get; init;} 

    [JsonPropertyName("wireless")]
    public WirelessSettingsSchema? WirelessSettingsUpdate {get; init;} 

    [JsonPropertyName("mtr")]
    public MtrUpdate? MtrUpdate {get; init;} 

    [JsonPropertyName("management")]
    public ManagementSchema? ManagementSchema {get; init;}

    [JsonPropertyName("application_management")]
    public ApplicationManagementSchema? ApplicationManagement {get; init;}

    [JsonPropertyName("application_settings")]
    public ApplicationSettingsSchema? ApplicationSettings {get; init;}
}

/// <summary>
/// The empty-string defaults mean an omitted key and a key sent as "" look the same to a reader of
/// this record.
/// </summary>
public record ApplicationManagementSchema
{
    [JsonPropertyName("enable_calendar_widget")]
    [SettingName(Name = "EnableCalendarWidget")]
    public string EnableCalendarWidget { get; init; } = string.Empty;
    
    [JsonPropertyName("enable_wellbeing_widget")]
    [SettingName(Name = "EnableWellbeingWidget")]
    public string EnableWellbeingWidget { get; init; } = string.Empty;
}

/// <summary>
/// Several SettingName values differ from their JSON keys; for example, "launch_studio_on_startup"
/// is tagged "LaunchOnStartup", so code that looks settings up by SettingName must not assume the
/// two names match.
/// </summary>
public record ApplicationSettingsSchema
{
    [JsonPropertyName("launch_studio_on_startup")]
    [SettingName(Name = "LaunchOnStartup")]
    public string LaunchStudioOnStartup { get; init; } = string.Empty;
    
    [JsonPropertyName("launch_application_minimized")]
    [SettingName(Name = "LaunchMinimized")]
    public string LaunchApplicationMinimized { get; init; } = string.Empty;
   
    [JsonPropertyName("allow_desktop_notifications_and_device_alerts")]
    [SettingName(Name = "AllowNotification")]
    public string AllowDesktopNotificationsAndDeviceAlerts { get; init; } = string.Empty;
    
    [JsonPropertyName("wellbeing_enabled")]
    [SettingName(Name = "Wellbeing")]
    public string WellbeingEnabled { get; init; } = string.Empty;
    
    [JsonPropertyName("hydration_enabled")]
    [SettingName(Name = "Hydration")]
    public string HydrationEnabled { get; init; } = string.Empty;
    
    /// <summary>
    /// "movement_enabled" maps to the setting name "VisionBreak", the least similar pair in this
    /// record.
    /// </summary>
    [JsonPropertyName("movement_enabled")]
    [SettingName(Name = "VisionBreak")]
    public string MovementEnabled { get; init; } = string.Empty;
    
    [JsonPropertyName("device_alerts")]
    [SettingName(Name = "DeviceAlerts")]
    public string DeviceAlerts { get; init; } = string.Empty;
    
    [JsonPropertyName("device_charging_alerts")]
    [SettingName(Name = "DeviceAlertsDeviceCharging")]
    public string DeviceChargingAlerts { get; init; } = string.Empty;
    
    [JsonPropertyName("device_mute_alerts")]
    [SettingName(Name = "DeviceAlertsMute")]
    public string DeviceMuteAlerts { get; init; } = string.Empty;
    
    [JsonPropertyName("device_battery_alerts")]
    [SettingName(Name = "DeviceAlertsBatteryLow")]
    public string DeviceBatteryAlerts { get; init; } = string.Empty;

    [JsonPropertyName("device_software_update_alerts")]
    [SettingName(Name = "DeviceAlertsDeviceSoftwareUpdate")]
    public string DeviceSoftwareUpdateAlerts { get; init; } = string.Empty;

    [JsonPropertyName("app_software_update_alerts")]
    [SettingName(Name = "AppSoftwareUpdate")]
    public string AppSoftwareUpdateAlerts { get; init; } = string.Empty;

    /// <summary>
    /// The language is kept as a free-form string; nothing here limits which values are accepted.
    /// </summary>
    [JsonPropertyName("app_language")]
    [SettingName(Name = "Language")]
    public string AppLanguage { get; init; } = string.Empty;
}
