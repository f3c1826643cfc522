/*
 * Holds the audio settings section of a lens message as an immutable record with nullable
 * properties. Each property maps one JSON key to one typed property wrapper and to a setting name
 * string. System.Text.Json reads and writes the record by the JsonPropertyName keys. Null
 * properties are dropped when writing, so a serialized payload carries only the settings that were
 * set, and keys missing on read leave their property null. The SettingName value, the JSON key and
 * the C# name are three separate strings that often differ.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// As a record, two instances are equal only when every property is equal. Because the setters are
/// init-only, a with-expression copies an instance and changes just the settings it names.
/// </summary>
public record AudioSchema
{
    /// <summary>
    /// Every property repeats these three attributes: the wire key, omission when null, and the
    /// setting name. A new setting needs all three to behave like the others.
    /// </summary>
    [JsonPropertyName("acoustic_fence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Acoustic Fence")]
    public BaseStringProperty? AcousticFence { get; init; }

    [JsonPropertyName("acoustic_fence_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Acoustic Fence")]
    public BaseStringProperty? AcousticFenceEnabled { get; init; }

    /// <summary>
    /// This is the only property typed as BaseIntProperty. Its JSON value takes that wrapper's
    /// shape rather than the string wrapper used by most settings.
    /// </summary>
    [JsonPropertyName("acoustic_fence_sensitivity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Acoustic Fence Sensitivity")]
    public BaseIntProperty? AcousticFenceSensitivity { get; init; }

    [JsonPropertyName("anc_timeout")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "ANC Timeout")]
    public BaseStringProperty? AncTimeout { get; init; }

    /// <summary>
    /// The C# name, the JSON key "audio_quality" and the setting name all differ. Renaming the
    /// property leaves the wire format unchanged, while editing JsonPropertyName changes which key
    /// is read and written.
    /// </summary>
    [JsonPropertyName("audio_quality")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "DECT Density")]
    public BaseStringProperty? AudioQuality { get; init; }

    [JsonPropertyName("auto_pause_music")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Auto-Pause Music")]
    public BaseStringProperty? AutoPauseMusic { get; init; }

    [JsonPropertyName("bass")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Bass")]
    public BaseStringProperty? Bass { get; init; }

    [JsonPropertyName("extended_range")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Extended Range Mode (PC)")]
    public BaseStringProperty? ExtendedRange { get; init; }

    /// <summary>
    /// G616 and AntiStartle both carry anti-startle setting names, told apart only by the "2"
    /// suffix. They use separate JSON keys ("g616" and "anti_startle"), so either or both can
    /// appear in one payload.
    /// </summary>
    [JsonPropertyName("g616")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Anti Startle")]
    public BaseStringProperty? G616 { get; init; }

    [JsonPropertyName("anti_startle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Anti Startle 2")]
    public BaseStringProperty? AntiStartle { get; init; }

    [JsonPropertyName("hours_on_phone_per_day")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Hours on Phone Per Day")]
    public BaseStringProperty? HoursOnPhonePerDay { get; init; }

    [JsonPropertyName("independent_volume_control")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Independent Volume Control")]
    public BaseStringProperty? IndependentVolumeControl { get; init; }

    [JsonPropertyName("noise_block_ai")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Noise Block AI")]
    public BaseStringProperty? NoiseBlockAi { get; init; }

    [JsonPropertyName("noise_block_ai_advanced")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Advanced Noise Block AI")]
    public BaseStringProperty? NoiseBlockAiAdvanced { get; init; }

    [JsonPropertyName("noise_block_ai_outgoing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "NoiseBlock AI - Outgoing")]
    public BaseStringProperty? NoiseBlockAiOutgoing { get; init; }

    [JsonPropertyName("noise_block_ai_incoming")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "NoiseBlock AI - Incoming")]
    public BaseStringProperty? NoiseBlockAiIncoming { get; init; }

    [JsonPropertyName("noise_exposure_limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Noise Exposure")]
    public BaseStringProperty? NoiseExposureLimit { get; init; }

    /// <summary>
    /// This is the only property typed as BaseBoolProperty, so its JSON value follows the bool
    /// wrapper rather than the string one.
    /// </summary>
    [JsonPropertyName("report_acoustic_events")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Report Acoustic Events")]
    public BaseBoolProperty? ReportAcousticEvents { get; init; }

    [JsonPropertyName("stereo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Stereo")]
    public BaseStringProperty? Stereo { get; init; }

    [JsonPropertyName("streaming_audio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "A2DP Mode On/Off")]
    public BaseStringProperty? StreamingAudio { get; init; }

    [JsonPropertyName("tone_control")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Tone Control")]
    public BaseStringProperty? ToneControl { get; init; }

    [JsonPropertyName("treble")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Treble")]
    public BaseStringProperty? Treble { get; init; }

    [JsonPropertyName("volume_alerts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Volume Min/Max Alerts")]
    public BaseStringProperty? VolumeAlerts { get; init; }

    [JsonPropertyName("volume_level_indicators")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Volume Level Tones")]
    public BaseStringProperty? VolumeLevelIndicators { get; init; }

    /// <summary>
    /// The property is named Volume but serializes under "primary_audio_volume". Code matching on
    /// the wire key must use that string, not the property name.
    /// </summary>
    [JsonPropertyName("primary_audio_volume")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio Volume")]
    public BaseStringProperty? Volume { get; init; }

    /// <summary>
    /// AncMode, TransparencyMode and AncTransparencyState below are three independent properties
    /// with distinct keys. A payload may set any combination of them.
    /// </summary>
    [JsonPropertyName("active_noise_cancellation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "ANC Mode")]
    public BaseStringProperty? AncMode { get; init; }

    [JsonPropertyName("transparency_mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Transparency Mode")]
    public BaseStringProperty? TransparencyMode { get; init; }

    /// <summary>
    /// AncTransparencyState is written as "noise_control_mode", whose wording matches neither the
    /// property name nor its setting name.
    /// </summary>
    [JsonPropertyName("noise_control_mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "ANC Transparency State")]
    public BaseStringProperty? AncTransparencyState { get; init; }

    [JsonPropertyName("microphone_wearing_location")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Microphone Wearing Location")]
    public BaseStringProperty? MicrophoneWearingLocation { get; init; }

    [JsonPropertyName("enable_auto_mic_switch")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Enable Auto Mic Switching")]
    public BaseStringProperty? EnableAutoMicSwitch { get; init; }

    /// <summary>
    /// Like the properties above, this one is omitted from output when null, so an unset value and
    /// an absent key look the same after a round trip.
    /// </summary>
    [JsonPropertyName("usb_async_audio")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Audio USB Async Audio")]
    public BaseStringProperty? UsbAsyncAudio { get; init; }
}
