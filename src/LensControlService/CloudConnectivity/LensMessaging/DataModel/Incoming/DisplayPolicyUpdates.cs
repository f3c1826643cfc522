/*
 * Maps one incoming display policy message onto a record, giving each JSON key a SettingName label
 * as well. Every value is kept as a raw string, so values such as volume or backlight hours are
 * not parsed here. Most properties fall back to an empty string when their key is missing from the
 * JSON.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record DisplayPolicyUpdates
{
    [JsonPropertyName("auto_switch_input_source")]
    [SettingName(Name = "Display Auto Switch Input Source")]
    public string InputAutoSwitch { get; init; } = string.Empty;

    [JsonPropertyName("hot_plug_detection")]
    [SettingName(Name = "Display Hot Plug Detection")]
    public string HotPlugDetection { get; init; } = string.Empty;

    [JsonPropertyName("speaker_volume")]
    [SettingName(Name = "Display Speaker Volume")]
    public string SpeakerVolume { get; init; } = string.Empty;

    [JsonPropertyName("speaker_mute")]
    [SettingName(Name = "Display Speaker Mute")]
    public string SpeakerMute { get; init; } = string.Empty;

    [JsonPropertyName("power_consumption")]
    [SettingName(Name = "Display Power Consumption")]
    public string PowerConsumption { get; init; } = string.Empty;

    [JsonPropertyName("backlight_hours")]
    [SettingName(Name = "Display Backlight Hours")]
    public string BacklightHours { get; init; } = string.Empty;

    /// <summary>
    /// This property has no initializer, so it stays null rather than empty when
    /// disable_display_camera is absent; the same holds for ai_noise_cancellation and
    /// disable_display_speaker.
    /// </summary>
    [JsonPropertyName("disable_display_camera")]
    [SettingName(Name = "Display Disable Display Camera")]
    public string DisableDisplayCamera { get; init; }

    [JsonPropertyName("conferencing_mode")]
    [SettingName(Name = "Display Conferencing Mode")]
    public string ConferencingMode { get; init; } = string.Empty;

    [JsonPropertyName("ai_noise_cancellation")]
    [SettingName(Name = "Display AI Noise Cancellation")]
    public string AINoiseCancellation { get; init; }

    [JsonPropertyName("disable_display_speaker")]
    [SettingName(Name = "Display Disable Display Speaker")]
    public string DisableDisplaySpeaker { get; init; }

    /// <summary>
    /// This label ends in Cloud, so it does not follow the plain pattern of the other labels.
    /// </summary>
    [JsonPropertyName("display_resolution_refresh_rate")]
    [SettingName(Name = "Display Resolution and Refresh Rate Cloud")]
    public string ResolutionRefreshRate { get; init; } = string.Empty;
}
