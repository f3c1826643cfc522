/*
 * Describes an incoming audio policy payload that System.Text.Json deserializes from snake_case
 * keys into an immutable record holding one string per audio setting. Most properties pair their
 * JSON key with a SettingName label, so each wire field also carries a display-style setting name.
 * Values stay as raw strings, and nothing here parses or range-checks them. As a record with
 * init-only properties, instances compare by value and are set only during construction or
 * deserialization.
 */
using System.Text.Json.Serialization;
using SystemEventMonitor;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Every string property defaults to an empty string, so a key missing from the payload yields an
/// empty value rather than null.
/// </summary>
public record AudioPolicyUpdates
{
    /// <summary>
    /// JsonPropertyName fixes the wire key independently of the C# name, so a property can be
    /// renamed without changing the key it binds to, as long as the attribute stays.
    /// </summary>
    [JsonPropertyName("acoustic_fence")]
    [SettingName(Name = "Acoustic Fence")]
    public string AcousticFence { get; init; } = string.Empty;

    [JsonPropertyName("acoustic_fence_enabled")]
    [SettingName(Name = "Audio Acoustic Fence")]
    public string AcousticFenceEnabled { get; init; } = string.Empty;

    [JsonPropertyName("acoustic_fence_sensitivity")]
    [SettingName(Name = "Audio Acoustic Fence Sensitivity")]
    public string AcousticFenceSensitivity { get; init; } = string.Empty;

    /// <summary>
    /// Bass has no JsonPropertyName, so System.Text.Json matches it by the C# property name as
    /// shaped by the serializer options, not by a snake_case key like its neighbours.
    /// </summary>
    [SettingName(Name = "Audio Bass")]
    public string Bass { get; init; } = string.Empty;

    /// <summary>
    /// Treble is likewise matched by property name, so renaming either of these two properties
    /// changes the JSON key it binds to.
    /// </summary>
    [SettingName(Name = "Audio Treble")]
    public string Treble { get; init; } = string.Empty;

    [JsonPropertyName("noise_block_ai")]
    [SettingName(Name = "Audio Noise Block AI")]
    public string NoiseBlockAi { get; init; } = string.Empty;

    [JsonPropertyName("noise_block_ai_advanced")]
    [SettingName(Name = "Audio Advanced Noise Block AI")]
    public string NoiseBlockAiAdvanced { get; init; } = string.Empty;

    [JsonPropertyName("noise_block_ai_outgoing")]
    [SettingName(Name = "NoiseBlock AI - Outgoing")]
    public string NoiseBlockAiOutgoing { get; init; } = string.Empty;

    [JsonPropertyName("noise_block_ai_incoming")]
    [SettingName(Name = "NoiseBlock AI - Incoming")]
    public string NoiseBlockAiIncoming { get; init; } = string.Empty;

    [JsonPropertyName("volume_alerts")]
    [SettingName(Name = "Volume Min/Max Alerts")]
    public string VolumeAlerts { get; init; } = string.Empty;

    [JsonPropertyName("volume_level_indicators")]
    [SettingName(Name = "Volume Level Tones")]
    public string VolumeLevelIndicators { get; init; } = string.Empty;

    [JsonPropertyName("microphone_wearing_location")]
    [SettingName(Name = "Microphone Wearing Location")]
    public string MicrophoneWearingLocation { get; init; } = string.Empty;

    [JsonPropertyName("auto_pause_music")]
    [SettingName(Name = "Auto-Pause Music")]
    public string AutoPauseMusic { get; init; } = string.Empty;

    [JsonPropertyName("extended_range")]
    [SettingName(Name = "Extended Range Mode (PC)")]
    public string ExtendedRangeMode { get; init; } = string.Empty;

    [JsonPropertyName("noise_exposure_limit")]
    [SettingName(Name = "Noise Exposure")]
    public string NoiseExposure { get; init; } = string.Empty;

    [JsonPropertyName("hours_on_phone_per_day")]
    [SettingName(Name = "Hours on Phone Per Day")]
    public string HoursOnPhonePerDay { get; init; } = string.Empty;

    /// <summary>
    /// G616 and AntiStartle bind to different JSON keys and carry separate setting labels, so both
    /// can arrive in the same payload.
    /// </summary>
    [JsonPropertyName("g616")]
    [SettingName(Name = "Anti Startle")]
    public string G616 { get; init; } = string.Empty;

    [JsonPropertyName("anti_startle")]
    [SettingName(Name = "Anti Startle 2")]
    public string AntiStartle { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other members, this is a nullable bool with no SettingName. It stays null when
    /// the key is absent, so a missing value can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("report_acoustic_events")]
    public bool? ReportAcousticEvents { get; init; }

    [JsonPropertyName("audio_quality")]
    [SettingName(Name = "DECT Density")]
    public string AudioQuality { get; init; } = string.Empty;

    [JsonPropertyName("anc_timeout")]
    [SettingName(Name = "ANC Timeout")]
    public string AncTimeout { get; init; } = string.Empty;

    [JsonPropertyName("independent_volume_control")]
    [SettingName(Name = "Independent Volume Control")]
    public string IndependentVolumeControl { get; init; } = string.Empty;

    [JsonPropertyName("stereo")]
    [SettingName(Name = "Stereo")]
    public string Stereo { get; init; } = string.Empty;

    [JsonPropertyName("streaming_audio")]
    [SettingName(Name = "A2DP Mode On/Off")]
    public string StreamingAudio { get; init; } = string.Empty;

    [JsonPropertyName("tone_control")]
    [SettingName(Name = "Tone Control")]
    public string ToneControl { get; init; } = string.Empty;

    [JsonPropertyName("primary_audio_volume")]
    [SettingName(Name = "Audio Volume")]
    public string Volume { get; init; } = string.Empty;

    [JsonPropertyName("active_noise_cancellation")]
    [SettingName(Name = "ANC Mode")]
    public string AncMode { get; init; } = string.Empty;

    [JsonPropertyName("transparency_mode")]
    [SettingName(Name = "Transparency Mode")]
    public string TransparencyMode { get; init; } = string.Empty;

    [JsonPropertyName("noise_control_mode")]
    [SettingName(Name = "ANC Transparency State")]
    public string AncTransparencyState { get; init; } = string.Empty;

    [JsonPropertyName("enable_auto_mic_switch")]
    [SettingName(Name = "Enable Auto Mic Switching")]
    public string EnableAutoMicSwitch { get; init; } = string.Empty;

    [JsonPropertyName("usb_async_audio")]
    [SettingName(Name = "Audio USB Async Audio")]
    public string UsbAsyncAudio { get; init; } = string.Empty;
}
