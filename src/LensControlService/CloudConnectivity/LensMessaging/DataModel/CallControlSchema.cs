/*
 * Declares a record of settings, each held as a BaseStringProperty, that System.Text.Json reads
 * and writes under fixed snake_case keys. Every property carries the same three attributes.
 * JsonPropertyName fixes the JSON key, JsonIgnore with WhenWritingNull leaves the key out of the
 * output while the property is null, and SettingName attaches a separate label string. When
 * deserializing, any key missing from the JSON leaves its property null, and so does a key sent as
 * an explicit null. Both kinds are then dropped again when the object is written back. Properties
 * are init-only, so values come from the deserializer or an object initializer, and a changed copy
 * is made with a with expression.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Being a record, equality is generated by the compiler and compares every property in turn. Two
/// instances are equal only when each pair of BaseStringProperty values is equal by that type's own
/// equality. Adding a property therefore also adds it to Equals, GetHashCode and ToString.
/// </summary>
public record CallControlSchema
{
    #region properties

    /// <summary>
    /// Every setting below follows this three-attribute pattern, and a new one should copy it in
    /// full. Without JsonIgnore, an unset setting would be written as the key with a null value.
    /// Without JsonPropertyName, the key would default to the C# name, for example
    /// MuteReminderMode, unless the serializer options set a naming policy.
    /// </summary>
    [JsonPropertyName("mute_reminder_mode")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute Reminder")]
    public BaseStringProperty MuteReminderMode { get; init; }
    
    [JsonPropertyName("mute_reminder_timing")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute Reminder Time")]
    public BaseStringProperty MuteReminderTiming { get; init; }
    
    [JsonPropertyName("active_call_audio")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Active Call Audio")]
    public BaseStringProperty ActiveCallAudio { get; init; }
    
    [JsonPropertyName("auto_answer")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto-Answer")]
    public BaseStringProperty AutoAnswer { get; init; }
    
    [JsonPropertyName("answering_call_alert")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Answering Call")]
    public BaseStringProperty AnsweringCallAlert { get; init; }
    
    /// <summary>
    /// The C# name, the JSON key and the label differ here. The property is
    /// AnswerIgnoreVoiceprompt, the key is answer_voice_prompt and the label is "Answer/Ignore", so
    /// search payloads by the key rather than the property name.
    /// </summary>
    [JsonPropertyName("answer_voice_prompt")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Answer/Ignore")]
    public BaseStringProperty AnswerIgnoreVoiceprompt { get; init; }
    
    [JsonPropertyName("audio_channel_tone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Active Audio Tone")]
    public BaseStringProperty AudioChannelTone { get; init; }
    
    [JsonPropertyName("hold_reminder")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Hold Reminder")]
    public BaseStringProperty HoldReminder { get; init; }
    
    /// <summary>
    /// The underscore before the digit in hold_reminder_2 comes only from this attribute. Renaming
    /// the C# property leaves the JSON key unchanged.
    /// </summary>
    [JsonPropertyName("hold_reminder_2")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Hold Reminder 2")]
    public BaseStringProperty HoldReminder2 { get; init; }
    
    /// <summary>
    /// The key rocket_button and the label "Custom Button" share no words, so matching a payload
    /// key to its label requires this mapping.
    /// </summary>
    [JsonPropertyName("rocket_button")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Custom Button")]
    public BaseStringProperty RocketButton { get; init; }
    
    /// <summary>
    /// The JSON key is call_announcement, while both the property and the label speak of an
    /// incoming call.
    /// </summary>
    [JsonPropertyName("call_announcement")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Incoming Call")]
    public BaseStringProperty IncomingCallAlert { get; init; }
    
    [JsonPropertyName("mute_alerts")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute On/Off Alerts")]
    public BaseStringProperty MuteAlerts { get; init; }
    
    /// <summary>
    /// The key is singular (mute_alert_type) while the property name is MuteAlertsTypes, so a
    /// payload using mute_alerts_types would not bind here.
    /// </summary>
    [JsonPropertyName("mute_alert_type")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute Alert Voice Type")]
    public BaseStringProperty MuteAlertsTypes { get; init; }
    
    [JsonPropertyName("mute_off_alert")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute Off Alert")]
    public BaseStringProperty MuteOffAlert { get; init; }
    
    [JsonPropertyName("notification_tones")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Notification Tones")]
    public BaseStringProperty NotificationTones { get; init; }
    
    [JsonPropertyName("online_indicator")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Online Indicator")]
    public BaseStringProperty OnlineIndicator { get; init; }
    
    [JsonPropertyName("equalizer")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Equalizer")]
    public BaseStringProperty Equalizer { get; init; }
    
    [JsonPropertyName("second_incoming_call")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Second Incoming Call")]
    public BaseStringProperty SecondIncomingCall { get; init; }
    
    [JsonPropertyName("sidetone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Sidetone")]
    public BaseStringProperty Sidetone { get; init; }
    
    [JsonPropertyName("default_ringtone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Ringtone")]
    public BaseStringProperty DefaultRingtone { get; init; }

    [JsonPropertyName("computer_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Computer Volume")]
    public BaseStringProperty ComputerVolume { get; init; }
    
    [JsonPropertyName("desk_phone_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Desk Phone Volume")]
    public BaseStringProperty DeskPhoneVolume { get; init; }
    
    [JsonPropertyName("mobile_phone_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mobile Phone Volume")]
    public BaseStringProperty MobilePhoneVolume { get; init; }
    
    /// <summary>
    /// The key names the computer, while the label says "VoIP Interface Ringtone".
    /// </summary>
    [JsonPropertyName("computer_ringtone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="VoIP Interface Ringtone")]
    public BaseStringProperty ComputerRingtone { get; init; }
    
    /// <summary>
    /// Unlike its neighbours, this label drops the word "Ringtone" and reads only "Desk Phone".
    /// </summary>
    [JsonPropertyName("desk_phone_ringtone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Desk Phone")]
    public BaseStringProperty DeskPhoneRingtone { get; init; }
    
    [JsonPropertyName("mobile_phone_ringtone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mobile Phone Ringtone")]
    public BaseStringProperty MobilePhoneRingtone { get; init; }
    
    [JsonPropertyName("smart_audio_transfer")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Smart Audio Transfer")]
    public BaseStringProperty SmartAudioTransfer { get; init; }
    
    [JsonPropertyName("call_button_lock")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto-Lock Call Button Mode")]
    public BaseStringProperty CallButtonLock { get; init; }
    
    [JsonPropertyName("auto_mute")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto Mute")]
    public BaseStringProperty AutoMute { get; init; }
    
    [JsonPropertyName("auto_answer_cradle")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto-Answer (No Sensor)")]
    public BaseStringProperty AutoAnswerCradle { get; init; }
    
    /// <summary>
    /// The label ends in "Phone 2" but the key auto_connect_mobile carries no number, so the number
    /// exists only in the label.
    /// </summary>
    [JsonPropertyName("auto_connect_mobile")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto Connect To Mobile Phone 2")]
    public BaseStringProperty AutoConnectMobile { get; init; }
    
    [JsonPropertyName("auto_disconnect_cradle")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Auto Disconnect Cradle")]
    public BaseStringProperty AutoDisconnectCradle { get; init; }
    
    /// <summary>
    /// The key default_phone_line is paired with the label "Default Line Type".
    /// </summary>
    [JsonPropertyName("default_phone_line")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Default Line Type")]
    public BaseStringProperty DefaultPhoneLine { get; init; }
    
    [JsonPropertyName("mobile_voice_commands")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mobile Voice Commands")]
    public BaseStringProperty MobileVoiceCommands { get; init; }

    [JsonPropertyName("mute_reminder_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Mute Reminder Volume")]
    public BaseStringProperty MuteReminderVolume { get; init; }
    
    [JsonPropertyName("audio_prompt_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Audio Prompt Volume")]
    public BaseStringProperty AudioPromptVolume { get; init; }
    
    [JsonPropertyName("caller_id")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Caller ID")]
    public BaseStringProperty CallerId { get; init; }
    
    [JsonPropertyName("over_air_subscription")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="OTA Subscription")]
    public BaseStringProperty OverAirSubscription { get; init; }
    
    /// <summary>
    /// The key "range" is paired with the label "Power Level". Changing either string changes only
    /// its own side, the JSON key or the attached label.
    /// </summary>
    [JsonPropertyName("range")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Power Level")]
    public BaseStringProperty Range { get; init; }
    
    /// <summary>
    /// This key and the next one use device words (computer, desk_phone), while their labels use
    /// "VoIP" and "PSTN".
    /// </summary>
    [JsonPropertyName("computer_audio_bandwidth")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Audio Bandwidth VoIP")]
    public BaseStringProperty ComputerAudioBandwidth { get; init; }
    
    [JsonPropertyName("desk_phone_audio_bandwidth")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Audio Bandwidth PSTN")]
    public BaseStringProperty DeskPhoneAudioBandwidth { get; init; }
    
    [JsonPropertyName("hd_voice")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="HD Voice")]
    public BaseStringProperty HdVoice { get; init; }
    
    [JsonPropertyName("increase_qd_headset_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Increase QD Headset Volume")]
    public BaseStringProperty IncreaseQdHeadsetVolume { get; init; }
    
    /// <summary>
    /// The key close_conversation_limiting is paired with the label "Multiband Expander".
    /// </summary>
    [JsonPropertyName("close_conversation_limiting")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Multiband Expander")]
    public BaseStringProperty CloseConversationLimiting { get; init; }
    
    [JsonPropertyName("ring_vibration")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Ring Vibration")]
    public BaseStringProperty RingVibration { get; init; }
    
    [JsonPropertyName("wearing_preference")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Wearing Preference")]
    public BaseStringProperty WearingPreference { get; init; }
    
    [JsonPropertyName("audio_sensing")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Audio Sensing")]
    public BaseStringProperty AudioSensing { get; init; }
    
    [JsonPropertyName("dialtone")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Dialtone On/Off")]
    public BaseStringProperty Dialtone { get; init; }
    
    /// <summary>
    /// The JSON key on_disconnect differs from the property name and label, which both say Quick
    /// Disconnect.
    /// </summary>
    [JsonPropertyName("on_disconnect")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Quick Disconnect")]
    public BaseStringProperty QuickDisconnect { get; init; }
    
    /// <summary>
    /// This is the last setting in the region. Like the rest, it is omitted from output when null,
    /// so an instance with no properties set serializes to an empty JSON object.
    /// </summary>
    [JsonPropertyName("base_ringer_volume")]
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name="Base Ringer Volume")]
    public BaseStringProperty BaseRingerVolume { get; init; }
    #endregion properties
}
