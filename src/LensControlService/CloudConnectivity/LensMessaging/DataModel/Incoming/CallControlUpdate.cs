#nullable enable
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Updates to call controls.
/// </summary>
public record CallControlUpdate
{
    /// <summary>
    /// Target active call audio setting.
    /// </summary>
    [JsonPropertyName("active_call_audio"), SettingName(Name = "Active Call Audio")]
    public string ActiveCallAudio { get; init; } = string.Empty;

    /// <summary>
    /// Target auto-answer setting.
    /// </summary>
    [JsonPropertyName("auto_answer"), SettingName(Name = "Auto-Answer")]
    public string AutoAnswer { get; init; } = string.Empty;

    /// <summary>
    /// Target answering call alert type.
    /// </summary>
    [JsonPropertyName("answering_call_alert"), SettingName(Name = "Answering Call")]
    public string AnsweringCallAlert { get; init; } = string.Empty;

    /// <summary>
    /// Target answer/ignore voiceprompt type.
    /// </summary>
    [JsonPropertyName("answer_voice_prompt"), SettingName(Name = "Answer/Ignore")]
    public string AnswerIgnoreVoiceprompt { get; init; } = string.Empty;

    /// <summary>
    /// Target audio channel tone type.
    /// </summary>
    [JsonPropertyName("audio_channel_tone"), SettingName(Name = "Active Audio Tone")]
    public string AudioChannelTone { get; init; } = string.Empty;

    /// <summary>
    /// Target caller ID setting.
    /// </summary>
    [JsonPropertyName("caller_id"), SettingName(Name = "Caller ID")]
    public string CallerId { get; init; } = string.Empty;

    /// <summary>
    /// Target hold reminder type.
    /// </summary>
    [JsonPropertyName("hold_reminder"), SettingName(Name = "Hold Reminder")]
    public string HoldReminder { get; init; } = string.Empty;

    /// <summary>
    /// Target second hold reminder type. Not all devices support this.
    /// </summary>
    [JsonPropertyName("hold_reminder_2"), SettingName(Name = "Hold Reminder 2")]
    public string HoldReminder2 { get; init; } = string.Empty;

    /// <summary>
    /// Target rocket button type.
    /// </summary>
    [JsonPropertyName("rocket_button"), SettingName(Name = "Custom Button")]
    public string RocketButton { get; init; } = string.Empty;

    /// <summary>
    /// Target HD voice setting.
    /// </summary>
    [JsonPropertyName("hd_voice"), SettingName(Name = "HD Voice")]
    public string HdVoice { get; init; } = string.Empty;

    /// <summary>
    /// Target incoming call type.
    /// </summary>
    [JsonPropertyName("call_announcement"), SettingName(Name = "Incoming Call")]
    public string IncomingCallAlert { get; init; } = string.Empty;

    /// <summary>
    /// Target mute alerts type.
    /// </summary>
    [JsonPropertyName("mute_alerts"), SettingName(Name = "Mute On/Off Alerts")]
    public string MuteAlerts { get; init; } = string.Empty;

    /// <summary>
    /// Target mute alert voice type. Not all devices support this.
    /// </summary>
    [JsonPropertyName("mute_alert_type"), SettingName(Name = "Mute Alert Voice Type")]
    public string MuteAlertsTypes { get; init; } = string.Empty;

    /// <summary>
    /// Target mute off alert type.
    /// </summary>
    [JsonPropertyName("mute_off_alert"), SettingName(Name = "Mute Off Alert")]
    public string MuteOffAlert { get; init; } = string.Empty;

    /// <summary>
    /// Target mute reminder type.
    /// </summary>
    [JsonPropertyName("mute_reminder_mode"), SettingName(Name = "Mute Reminder")]
    public string MuteReminderMode { get; init; } = string.Empty;

    /// <summary>
    /// Target mute timing type.
    /// </summary>
    [JsonPropertyName("mute_reminder_timing"), SettingName(Name = "Mute Reminder Time")]
    public string MuteReminderTiming { get; init; } = string.Empty;

    /// <summary>
    /// Target notification tone type.
    /// </summary>
    [JsonPropertyName("notification_tones"), SettingName(Name = "Notification Tones")]
    public string NotificationTones { get; init; } = string.Empty;

    /// <summary>
    /// Target online indicator setting.
    /// </summary>
    [JsonPropertyName("online_indicator"), SettingName(Name = "Online Indicator")]
    public string OnlineIndicator { get; init; } = string.Empty;

    /// <summary>
    /// Target equalizer setting. Not all devices support this.
    /// </summary>
    [JsonPropertyName("equalizer"), SettingName(Name = "Equalizer")]
    public string Equalizer { get; init; } = string.Empty;

    /// <summary>
    /// Target second incoming call type.
    /// </summary>
    [JsonPropertyName("second_incoming_call"), SettingName(Name = "Second Incoming Call")]
    public string SecondIncomingCall { get; init; } = string.Empty;

    /// <summary>
    /// Target sidetone setting.
    /// </summary>
    [JsonPropertyName("sidetone"), SettingName(Name = "Sidetone")]
    public string Sidetone { get; init; } = string.Empty;

    /// <summary>
    /// Target audio sensing setting.
    /// </summary>
    [JsonPropertyName("audio_sensing"), SettingName(Name = "Enable Audio Sensing")]
    public string AudioSensing { get; init; } = string.Empty;

    /// <summary>
    /// Target auto-answer cradle setting.
    /// </summary>
    [JsonPropertyName("auto_answer_cradle"), SettingName(Name = "Auto-Answer (No Sensor)")]
    public string AutoAnswerCradle { get; init; } = string.Empty;

    /// <summary>
    /// Target default phone line type.
    /// </summary>
    [JsonPropertyName("default_phone_line"), SettingName(Name = "Default Line Type")]
    public string DefaultPhoneLine { get; init; } = string.Empty;

    /// <summary>
    /// Target close conversation limiting (multiband expander) setting. Not all devices support this.
    /// </summary>
    [JsonPropertyName("close_conversation_limiting"), SettingName(Name = "Multiband Expander")]
    public string CloseConversationLimiting { get; init; } = string.Empty;

    /// <summary>
    /// Target computer volume.
    /// </summary>
    [JsonPropertyName("computer_volume"), SettingName(Name = "Computer Volume")]
    public string ComputerVolume { get; init; } = string.Empty;

    /// <summary>
    /// Target desk phone volume.
    /// </summary>
    [JsonPropertyName("desk_phone_volume"), SettingName(Name = "Desk Phone Volume")]
    public string DeskPhoneVolume { get; init; } = string.Empty;

    /// <summary>
    /// Target mobile phone volume.
    /// </summary>
    [JsonPropertyName("mobile_phone_volume"), SettingName(Name = "Mobile Phone Volume")]
    public string MobilePhoneVolume { get; init; } = string.Empty;

    /// <summary>
    /// Target computer (VoIP Interface) ringtone.
    /// </summary>
    [JsonPropertyName("computer_ringtone"), SettingName(Name = "VoIP Interface Ringtone")]
    public string ComputerRingtone { get; init; } = string.Empty;

    /// <summary>
    /// Target desk phone ringtone.
    /// </summary>
    [JsonPropertyName("desk_phone_ringtone"), SettingName(Name = "Desk Phone")]
    public string DeskPhoneRingtone { get; init; } = string.Empty;

    /// <summary>
    /// Target mobile phone ringtone.
    /// </summary>
    [JsonPropertyName("mobile_phone_ringtone"), SettingName(Name = "Mobile Phone Ringtone")]
    public string MobilePhoneRingtone { get; init; } = string.Empty;

    /// <summary>
    /// Target auto connect mobile setting. Not all devices support this.
    /// </summary>
    [JsonPropertyName("auto_connect_mobile"), SettingName(Name = "Auto Connect To Mobile Phone 2")]
    public string AutoConnectMobile { get; init; } = string.Empty;

    /// <summary>
    /// Target mobile voice commands type. Not all devices support this.
    /// </summary>
    [JsonPropertyName("mobile_voice_commands"), SettingName(Name = "Mobile Voice Commands")]
    public string MobileVoiceCommands { get; init; } = string.Empty;

    /// <summary>
    /// Target OTA subscription setting. Not all devices support this.
    /// </summary>
    [JsonPropertyName("over_air_subscription"), SettingName(Name = "OTA Subscription")]
    public string OverAirSubscription { get; init; } = string.Empty;

    /// <summary>
    /// Target range (power level).
    /// </summary>
    [JsonPropertyName("range"), SettingName(Name = "Power Level")]
    public string Range { get; init; } = string.Empty;

    /// <summary>
    /// Target wearing preference.
    /// </summary>
    [JsonPropertyName("wearing_preference"), SettingName(Name = "Wearing Preference")]
    public string WearingPreference { get; init; } = string.Empty;

    /// <summary>
    /// Target dialtone setting.
    /// </summary>
    [JsonPropertyName("dialtone"), SettingName(Name = "Dialtone On/Off")]
    public string Dialtone { get; init; } = string.Empty;

    /// <summary>
    /// Target default ringtone.
    /// </summary>
    [JsonPropertyName("default_ringtone"), SettingName(Name = "Ringtone")]
    public string DefaultRingtone { get; init; } = string.Empty;

    /// <summary>
    /// Target smart audio transfer.
    /// </summary>
    [JsonPropertyName("smart_audio_transfer"), SettingName(Name = "Smart Audio Transfer")]
    public string SmartAudioTransfer { get; init; } = string.Empty;

    /// <summary>
    /// Target call button lock setting.
    /// </summary>
    [JsonPropertyName("call_button_lock"), SettingName(Name = "Auto-Lock Call Button Mode")]
    public string CallButtonLock { get; init; } = string.Empty;

    /// <summary>
    /// Target auto mute setting.
    /// </summary>
    [JsonPropertyName("auto_mute"), SettingName(Name = "Auto Mute")]
    public string AutoMute { get; init; } = string.Empty;

    /// <summary>
    /// Target auto disconnect cradle setting.
    /// </summary>
    [JsonPropertyName("auto_disconnect_cradle"), SettingName(Name = "Auto Disconnect Cradle")]
    public string AutoDisconnectCradle { get; init; } = string.Empty;

    /// <summary>
    /// Target mute reminder volumes.
    /// </summary>
    [JsonPropertyName("mute_reminder_volume"), SettingName(Name = "Mute Reminder Volume")]
    public string MuteReminderVolume { get; init; } = string.Empty;

    /// <summary>
    /// Audio Prompt Volume. Not all devices support this.
    /// </summary>
    [JsonPropertyName("audio_prompt_volume"), SettingName(Name = "Audio Prompt Volume")]
    public string AudioPromptVolume { get; init; } = string.Empty;

    /// <summary>
    /// Audio bandwidth setting.
    /// </summary>
    [JsonPropertyName("computer_audio_bandwidth"), SettingName(Name = "Audio Bandwidth VoIP")]
    public string ComputerAudioBandwidth { get; init; } = string.Empty;

    /// <summary>
    /// Desk phone audio bandwidth setting.
    /// </summary>
    [JsonPropertyName("desk_phone_audio_bandwidth"), SettingName(Name = "Audio Bandwidth PSTN")]
    public string DeskPhoneAudioBandwidth { get; init; } = string.Empty;

    /// <summary>
    /// Increase qd (QD Headset Volume) Not all devices support this.
    /// </summary>
    [JsonPropertyName("increase_qd_headset_volume"), SettingName(Name = "Increase QD Headset Volume")]
    public string IncreaseQdHeadsetVolume { get; init; } = string.Empty;

    /// <summary>
    /// Ring vibration settings.
    /// </summary>
    [JsonPropertyName("ring_vibration"), SettingName(Name = "Ring Vibration")]
    public string RingVibration { get; init; } = string.Empty;

    /// <summary>
    /// Quick disconnect setting.
    /// </summary>
    [JsonPropertyName("on_disconnect"), SettingName(Name = "Quick Disconnect")]
    public string QuickDisconnect { get; init; } = string.Empty;

    /// <summary>
    /// Base ringer volume.
    /// </summary>
    [JsonPropertyName("base_ringer_volume"), SettingName(Name = "Base Ringer Volume")]
    public string BaseRingerVolume { get; init; } = string.Empty;
}
