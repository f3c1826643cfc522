namespace LensControlService.Interfaces.Settings;

/// <summary>
/// Values are plain strings, so a comparison sees only the text. Several constants share one value
/// ("Answering Call", "Off", "Standard") and can't be told apart by it, and some values differ from
/// their constant's name.
/// </summary>
public class SettingsConstants
{
    public const string FirmwareVersionSettingName = "Firmware Version";
    public const string DeviceInfoSoftwareVersionSettingName = "Device Info Version SW";
    public const string DeviceLogsSettingName = "Device Logs";
    public const string DeviceCrashSettingName = "Device Crash Reports";
    public const string AudioTestSettingName = "Audio Test";
    public const string LanguageSelectionSettingName = "Language Selection";
    /// <summary>
    /// "Change Device Password" has a capital P, while ChangePasswordSettingName is "Change
    /// password"; the case is part of each value.
    /// </summary>
    public const string ChangeDevicePasswordAdminSettingName = "Change Device Password";
    /// <summary>
    /// "Simple Password Value" is distinct from AdminPasswordSettingName, whose value is "Enable
    /// Password Value".
    /// </summary>
    public const string SimplePasswordValueSettingName = "Simple Password Value";
    public const string IfNeedOOBResultSettingName = "If Need OOB Result";
    public const string ChangePasswordSettingName = "Change password";
    public const string InstallDeviceCertificateSettingName = "Install Cert";
    /// <summary>
    /// The value "CreateCSR" has no space, unlike most setting names here.
    /// </summary>
    public const string CreateCSRSettingName = "CreateCSR";
    /// <summary>
    /// "FilePath" is named as a property, not a setting, like DeleteCertificatePropertyName.
    /// </summary>
    public const string CreateCSRFilePathPropertyName = "FilePath";
    public const string ConfigFileSettingName = "Config File";
    public const string CustomNameSettingName = "Custom Name";
    public const string GeneralDeviceNameSettingName = "General Device Name";
    public const string WifiSettingName = "WiFi";
    public const string WifiAvailableSSIDInfoSettingName = "WiFi Available SSID Info";
    public const string WlanEnableSettingName = "WLAN Enable";
    public const string WlanCapabilitySettingName = "WLAN Capability";
    public const string NicEnableSettingName = "NIC Enable";
    public const string WlanStaMacSettingName = "WLAN STA MAC";
    public const string WlanApMacSettingName = "WLAN AP MAC";
    public const string WlanStaIpSettingName = "WLAN STA IP";
    public const string WlanModeSettingName = "WLAN Mode";
    public const string DockSsidSettingName = "Dock SSID";
    public const string RouterSsidSettingName = "Router SSID";
    public const string WifiClearSettingName = "WiFi Clear";
    public const string WifiRouterConnectSettingName = "WiFi Router Connect";
    public const string TransparencyModeSettingName = "Transparency Mode";
    public const string AncModeSettingName = "ANC Mode";
    /// <summary>
    /// Its two state values are the AncTransparencyState...SettingValue constants further down,
    /// "Anc Mode Active" and "Transparency Mode Active".
    /// </summary>
    public const string AncTransparencyStateSettingName = "ANC Transparency State";
    /// <summary>
    /// These suffixes carry no leading space or separator of their own.
    /// </summary>
    public const string AncOrTransparencyModeAdvancedSuffix = "Advanced";
    public const string AncOrTransparencyModeBoolSuffix = "Bool";
    /// <summary>
    /// The string is "Multiband Expander". Only that text is carried, not the constant's name.
    /// </summary>
    public const string CloseConversationLimitingSettingName = "Multiband Expander";
    public const string ProvisioningDeviceIdSettingName = "Provisioning Device Id";
    public const string ProvisionServerSettingName = "Provision Server";
    public const string CustomButtonSettingName = "Custom Button";
    public const string CustomButtonProviderSettingName = "Custom Button Provider";
    public const string CustomButtonBehaviorSettingName = "Custom Button Behavior";
    /// <summary>
    /// "Anti Startle", "Anti-Startle" and "Anti Startle 2" differ only by a hyphen or a trailing 2;
    /// exact text keeps them apart.
    /// </summary>
    public const string AntiStartleStandardSettingName = "Anti Startle";
    public const string AntiStartleEnhancedSettingName = "Anti-Startle";
    /// <summary>
    /// Its values are AntiStartleCombinedOffValue, StandardValue and EnhancedValue: "Off",
    /// "Standard", "Enhanced".
    /// </summary>
    public const string AntiStartleCombinedSettingName = "Anti Startle 2";
    public const string CustomButtonMicrosoftTeamsRunningStateSettingName = "Custom Button Microsoft Teams Running State";
    public const string FavoritesSettingName = "Favorites";
    public const string InstaDockClearSettingName = "InstaDock Clear";
    public const string SingleFrameCaptureSettingName = "Single Frame Capture";
    public const string PresenterTrackingFrameCaptureSettingName = "Presenter Tracking Frame Capture";
    public const string MuteReminderSettingName = "Mute Reminder";
    public const string MuteReminderTimeSettingName = "Mute Reminder Time";
    /// <summary>
    /// The compound value uses the lower-case snake_case keys that follow, unlike the spaced names
    /// elsewhere.
    /// </summary>
    public const string MuteReminderCompoundSettingName = "Mute Reminder Compound";

    /// <summary>
    /// The "trigger" key takes "off", "voice_activated" or "time_based", defined below as
    /// MuteReminderTrigger*.
    /// </summary>
    public const string MuteReminderCompoundTrigger = "trigger";
    /// <summary>
    /// Paired with the "time_based" trigger. It takes "on_screen", "audible" or
    /// "on_screen_and_audible".
    /// </summary>
    public const string MuteReminderCompoundOperationWhenTimed = "operation_when_timed";
    /// <summary>
    /// Paired with the "voice_activated" trigger. It takes the same three operation values as the
    /// timed key.
    /// </summary>
    public const string MuteReminderCompoundOperationWhenVoice = "operation_when_voice_activated";
    public const string MuteReminderCompoundInterval = "interval";

    public const string IncomingCallSettingName = "Incoming Call";
    /// <summary>
    /// AnsweringCallsSettingName further down holds the same "Answering Call"; editing only one
    /// splits them.
    /// </summary>
    public const string AnsweringCallSettingName = "Answering Call";
    public const string ActiveAudioToneSettingName = "Active Audio Tone";
    public const string HoldReminderSettingName = "Hold Reminder";
    public const string CallsSettingName = "Calls";
    public const string ManageAllSettingName = "Manage All";
    public const string ConnectionSettingName = "Connection";
    public const string ConnectionIndicationSettingName = "Connection Indication";
    /// <summary>
    /// OffSettingValue, TrackingModeSettingValueOff and AntiStartleCombinedOffValue are each "Off";
    /// editing one leaves the others unchanged.
    /// </summary>
    public const string OffSettingValue = "Off";
    /// <summary>
    /// "Voice" is a setting value, not a setting name.
    /// </summary>
    public const string VoiceSettingValue = "Voice";
    public const string WearingSensorSettingName = "Wearing Sensor";
    public const string ActiveCallAudioSettingName = "Active Call Audio";
    /// <summary>
    /// The hyphens in "Auto-Answer" and "Auto-Pause Music" are part of the values.
    /// </summary>
    public const string AutoAnswerSettingName = "Auto-Answer";
    public const string AutoPauseMusicSettingName = "Auto-Pause Music";
    public const string AnsweringCallsSettingName = "Answering Call";
    /// <summary>
    /// The slash is part of the value, as in "Image Mirror/Flip".
    /// </summary>
    public const string AnswerIgnoreSettingName = "Answer/Ignore";
    public const string QuickStartUrlSettingName = "Quick Start URL";
    public const string UserGuideUrlSettingName = "User Guide URL";
    public const string RestoreDefaultsSettingName = "Restore Defaults";
    public const string RestartDeviceSettingName = "Restart Device";
    /// <summary>
    /// "Reboot" and "Restart Device" are different strings and are not interchangeable.
    /// </summary>
    public const string RebootDeviceSettingName = "Reboot";
    public const string FactoryResetSettingName = "Factory Reset";
    /// <summary>
    /// The constant is named Admin, but its value is "Enable Password Value".
    /// </summary>
    public const string AdminPasswordSettingName = "Enable Password Value";
    /// <summary>
    /// "Old password" and "New password" use a lower-case p.
    /// </summary>
    public const string OldPasswordSettingName = "Old password";
    public const string NewPasswordSettingName = "New password";
    public const string AutoLockCallButtonModeSettingName = "Auto-Lock Call Button Mode";
    public const string SingularBatteryInfoSettingName = "Singular Battery Info";
    public const string LeftEarbudBatteryInfoSettingName = "Left Earbud Battery Info";
    public const string RightEarbudBatteryInfoSettingName = "Right Earbud Battery Info";

    /// <summary>
    /// "Level" and "Charging" are short generic strings, unlike the full names around them.
    /// </summary>
    public const string BatteryLevelSettingName = "Level";
    public const string BatteryChargingSettingName = "Charging";
    public const string WifiStatusSettingName = "WiFi Status";
    public const string NoiseExposureSettingName = "Noise Exposure";
    public const string HoursOnPhonePerDaySettingName = "Hours on Phone Per Day";

    public const string EarCushionSettingName = "Ear Cushion Type";

    /// <summary>
    /// BluetoothEnable, BluetoothAutopairEnable and BluetoothLowEnergyEnable lack the SettingName
    /// suffix, yet WirelessRelatedSettings lists them as setting names.
    /// </summary>
    public const string BluetoothEnable = "Bluetooth Enable";
    public const string InstaDockEnableSettingName = "InstaDock Enable";
    public const string InstaDockDistanceSettingName = "InstaDock Distance";
    public const string BluetoothAutopairEnable = "Bluetooth Autopair Enable";
    /// <summary>
    /// The value says "BLE", not "Low Energy".
    /// </summary>
    public const string BluetoothLowEnergyEnable = "Bluetooth BLE Enable";
    public const string DeleteAllPairedDevicesSettingName = "Delete All Paired Devices";
    /// <summary>
    /// "CA Delete CA Type" is named as a property, as is CreateCSRFilePathPropertyName.
    /// </summary>
    public const string DeleteCertificatePropertyName = "CA Delete CA Type";
    public const string WifiClientCertificateValueSettingName = "WiFi Client Cert Value";
    public const string BluetoothRemoteDeviceImageSettingName = "Bluetooth Remote Device Image";
    /// <summary>
    /// Charge case and earbud peer serial names come in plain and "Tattoo" pairs.
    /// </summary>
    public const string ChargeCasePeerSerialNumber = "Charge Case Peer Serial Number";
    public const string ChargeCasePeerTattooSerialNumber = "Charge Case Peer Tattoo Serial Number";
    public const string EarbudPeerSerialNumber = "Earbud Peer Serial Number";
    public const string EarbudPeerTattooSerialNumber = "Earbud Peer Tattoo Serial Number";
    /// <summary>
    /// The value repeats "Tracking" twice; that is the string as written.
    /// </summary>
    public const string TrackingEnabledSettingName = "Auto Tracking Tracking Enabled";
    public const string CameraTrackingModeSettingName = "Camera Tracking Mode";
    public const string CameraMovementSettingName = "Camera Movement";
    public const string TrackingSpeedSettingName = "Tracking Speed";
    public const string FrameSizeSettingName = "Frame Size";
    public const string MaximumZoomSettingName = "Maximum Zoom";
    /// <summary>
    /// Pan, Tilt and Zoom end in SettingsName (plural) unlike the rest; the values are single
    /// words.
    /// </summary>
    public const string PanSettingsName = "Pan";
    public const string TiltSettingsName = "Tilt";
    public const string ZoomSettingsName = "Zoom";
    /// <summary>
    /// The " - " separator, spaces included, is part of every Valnenex Perimeter value.
    /// </summary>
    public const string ValnenexPerimeterEnableName = "Valnenex Perimeter - Enable";
    public const string QuerySKUSettingName = "Query SKU";
    public const string ParticipantCountSettingName = "Participant Count";
    public const string ParticipantCountIntervalSettingName = "Participant Count Interval";
    /// <summary>
    /// Its four values below join two upper-case parts with ", ", for example "ON, TRUE" and "OFF,
    /// FALSE".
    /// </summary>
    public const string CloudControlStateSettingName = "Cloud Control State";
    public const string CloudControlStateOnTrueValue = "ON, TRUE";
    public const string CloudControlStateOnFalseValue = "ON, FALSE";
    public const string CloudControlStateOffTrueValue = "OFF, TRUE";
    public const string CloudControlStateOffFalseValue = "OFF, FALSE";
    public const string ValnenexPerimeterWidthName = "Valnenex Perimeter - Width";
    public const string ValnenexPerimeterDepthName = "Valnenex Perimeter - Depth";
    public const string ValnenexPerimeterFrontName = "Valnenex Perimeter - Front";
    public const string ValnenexPerimeterMetricName = "Valnenex Perimeter - Metric";
    public const string BacklightCompensationSettingName = "Backlight Compensation";
    public const string ImageMirrorFlipSettingName = "Image Mirror/Flip";
    public const string WarmColorSettingName = "Warm Color";
    public const string WideDynamicRangeSettingName = "Wide Dynamic Range";
    public const string HDRSettingName = "HDR";
    public const string ResolutionSettingName = "Resolution";
    public const string BrightnessSettingName = "Brightness";
    public const string ContrastSettingName = "Contrast";
    public const string HueSettingName = "Hue";
    public const string SaturationSettingName = "Saturation";
    public const string SharpnessSettingName = "Sharpness";
    public const string GammaSettingName = "Gamma";
    public const string WhiteBalanceSettingName = "White Balance";
    public const string ColorSettingName = "Color";
    public const string GainSettingName = "Gain";
    public const string FocusSettingName = "Focus";
    public const string ExposureSettingName = "Exposure";
    public const string IrisSettingName = "Iris";
    /// <summary>
    /// Despite the Pid name, this is the text "Bluetooth Remote", not a numeric ID like those in
    /// DfuModePids.
    /// </summary>
    public const string BluetoothRemotePid = "Bluetooth Remote";
    public const string BatteryInfoSettingName = "Battery Info";
    /// <summary>
    /// "Call Status Check InCall" is a different name from BluetoothCallStatusSettingName, "Headset
    /// Call Status".
    /// </summary>
    public const string CallStatusSettingName = "Call Status Check InCall";

    /// <summary>
    /// Prefix for close conversation "Advanced" values for Option Time Based.
    /// </summary>
    public const string CwTimeBasedPrefix = "TimeBased_";

    /// <summary>
    /// Prefix for close conversation "Advanced" values for Option Voice Detection.
    /// </summary>
    public const string CwVoiceDetectPrefix = "VoiceDetect_";

    /// <summary>
    /// Suffix for close conversation "Advanced" values for Operation 
    /// "On Screen & Audible".
    /// </summary>
    public const string CwSuffixOnScreenAudible = "OnScreenAudible";

    /// <summary>
    /// Suffix for close conversation "Advanced" values for Operation 
    /// "On Screen".
    /// </summary>
    public const string CwSuffixOnScreen = "OnScreen";

    /// <summary>
    /// Suffix for close conversation "Advanced" values for Operation 
    /// "Audible".
    /// </summary>
    public const string CwSuffixAudible = "Audible";

    /// <summary>
    /// Time-Based + On Screen & Audible — always valid (option not in OptionAvailability).
    /// </summary>
    public const string CwTimeBasedOnScreenAudible = CwTimeBasedPrefix + CwSuffixOnScreenAudible;
    /// <summary>
    /// Time-Based + On Screen — removable when option Mute Reminder Time Based unsupported.
    /// </summary>
    public const string CwTimeBasedOnScreen = CwTimeBasedPrefix + CwSuffixOnScreen;
    /// <summary>
    /// Time-Based + Audible — removable when option Mute Reminder Time Based unsupported.
    /// </summary>
    public const string CwTimeBasedAudible = CwTimeBasedPrefix + CwSuffixAudible;
    /// <summary>
    /// Voice Detection + On Screen & Audible — always valid (option not in OptionAvailability).
    /// </summary>
    public const string CwVoiceDetectOnScreenAudible = CwVoiceDetectPrefix + CwSuffixOnScreenAudible;
    /// <summary>
    /// Voice Detection + On Screen — removable when option Mute Reminder Voice Detection unsupported.
    /// </summary>
    public const string CwVoiceDetectOnScreen = CwVoiceDetectPrefix + CwSuffixOnScreen;
    /// <summary>
    /// Voice Detection + Audible — removable when option Mute Reminder Voice Detection unsupported.
    /// </summary>
    public const string CwVoiceDetectAudible = CwVoiceDetectPrefix + CwSuffixAudible;

    /// <summary>
    /// "trigger" object key for mute reminder compound setting - indicating Off mode.
    /// </summary>
    public const string MuteReminderTriggerOff = "off";
    /// <summary>
    /// "trigger" object key for mute reminder compound setting - indicating Voice Detection mode.
    /// </summary>
    public const string MuteReminderTriggerVoice = "voice_activated";
    /// <summary>
    /// "trigger" object key for mute reminder compound setting - indicating Time Based mode.
    /// </summary>
    public const string MuteReminderTriggerTime = "time_based";
    /// <summary>
    /// "operation_when_timed" and "operation_when_voice_activated" object keys for mute reminder compound setting - indicating Operation 
    /// "On Screen" mode.
    /// </summary>
    public const string MuteReminderOperationOnScreen = "on_screen";
    /// <summary>
    /// "operation_when_timed" and "operation_when_voice_activated" object keys for mute reminder compound setting - indicating Operation 
    /// "Audible" mode.
    /// </summary>
    public const string MuteReminderOperationAudible = "audible";
    /// <summary>
    /// "operation_when_timed" and "operation_when_voice_activated" object keys for mute reminder compound setting - indicating Operation 
    /// "On Screen & Audible" mode.
    /// </summary>
    public const string MuteReminderOperationBoth = "on_screen_and_audible";

    /// <summary>
    /// Indicates a true setting value.
    /// </summary>
    public const string TrueSettingValue = "True";

    /// <summary>
    /// Indicates a setting value of "No Limiting".
    /// </summary>
    public const string NoLimitingSettingValue = "No Limiting";

    /// <summary>
    /// Indicates a setting value of "Off".
    /// </summary>
    public const string TrackingModeSettingValueOff = "Off";

    /// <summary>
    /// Indicates a setting value of "Group Framing".
    /// </summary>
    public const string TrackingModeSettingValueGroupFraming = "Group Framing";

    /// <summary>
    /// Indicates a setting value of "Speaker Framing".
    /// </summary>
    public const string TrackingModeSettingValueSpeakerFraming = "Speaker Framing";

    /// <summary>
    /// Indicates a setting value of "People Framing".
    /// </summary>
    public const string TrackingModeSettingValuePeopleFraming = "People Framing";

    /// <summary>
    /// Indicates a setting value of "Gallery".
    /// </summary>
    public const string TrackingModeSettingValueGallery = "Gallery";

    /// <summary>
    /// Indicates a setting value of "Presenter".
    /// </summary>
    public const string TrackingModeSettingValuePresenter = "Presenter";

    /// <summary>
    /// Indicates a setting value of "Conversation".
    /// "Conversation" has been updated to "Whiteboard"
    /// </summary>
    public const string TrackingModeSettingValueConversation = "Conversation";

    /// <summary>
    /// ANC Transparency State Anc Mode Active
    /// </summary>
    public const string AncTransparencyStateAncModeActiveSettingValue = "Anc Mode Active";

    /// <summary>
    /// ANC Transparency State Transparency Mode Active
    /// </summary>
    public const string AncTransparencyStateTransparencyModeActiveSettingValue = "Transparency Mode Active";

    /// <summary>
    /// Custom Button Microsoft Teams
    /// </summary>
    public const string CustomButtonMicrosoftTeamsValue = "Microsoft Teams";

    /// <summary>
    /// Custom Button Other Providers
    /// </summary>
    public const string CustomButtonOtherProvidersValue = "Other Providers";

    /// <summary>
    /// Custom Button Hold/Resume Call
    /// </summary>
    public const string CustomButtonHoldResumeCallValue = "Hold/Resume Call";
    /// <summary>
    /// Ear cushion on ear setting value.
    /// </summary>
    public const string EarCushionTypeOnEar = "On Ear";

    /// <summary>
    /// Ear cushion over ear setting value.
    /// </summary>
    public const string EarCushionTypeOverEar = "Over Ear";

    /// <summary>
    /// Ear cushion none setting value.
    /// </summary>
    public const string EarCushionTypeNone = "None";

    /// <summary>
    /// Anti Startle(Combined) Off setting value.
    /// </summary>
    public const string AntiStartleCombinedOffValue = "Off";

    /// <summary>
    /// Anti Startle(Combined) Standard setting value.
    /// </summary>
    public const string AntiStartleCombinedStandardValue = "Standard";

    /// <summary>
    /// Anti Startle(Combined) Enhanced setting value.
    /// </summary>
    public const string AntiStartleCombinedEnhancedValue = "Enhanced";

    /// <summary>
    /// "Standard" is also AntiStartleCombinedStandardValue, so the value alone doesn't say which
    /// setting it belongs to.
    /// </summary>
    public const string AncModeStandardValue = "Standard";
    public const string TransparencyModeEnvironmentValue = "Environment";

    /// <summary>
    /// Number of sec to delay sending child settings notifications after parent setting notification is sent. 
    /// </summary>
    public const int ChildSettingNotificationDelay = 5;

    /// <summary>
    /// Error message returned when 0.72 fw tries to get a setting when device is busy and changing it's state
    /// i.e transitioning to mfg mode
    /// </summary>
    public const string CouldNotGetSettingErrorMessage = $"One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed";

    /// <summary>
    /// These two values have no spaces, unlike the "AAL ... Reporting Mode" names below.
    /// </summary>
    public const string TWAReporting = "TWAReporting";
    public const string AcousticIncidentReporting = "AcousticIncidentReporting";

    public const string AALAcousticIncidentReportingMode = "AAL Acoustic Incident Reporting Mode";
    public const string AALTWAReportingMode = "AAL TWA Reporting Mode";
    public const string ColorCode = "Color Code";

    /// <summary>
    /// Holds 19 Wi-Fi, WLAN, Bluetooth and InstaDock names; a new wireless name is only included if
    /// added here. readonly fixes only the array reference, so entries can still be reassigned and
    /// callers must not write to it.
    /// </summary>
    public static readonly string[] WirelessRelatedSettings = [
         WlanEnableSettingName,
         WlanStaMacSettingName,
         WlanApMacSettingName,
         WlanStaIpSettingName,
         WlanModeSettingName,
         DockSsidSettingName,
         RouterSsidSettingName,
         WifiSettingName,
         WifiAvailableSSIDInfoSettingName,
         WifiStatusSettingName,
         WifiClearSettingName,
         WifiRouterConnectSettingName,
         WifiClientCertificateValueSettingName,
         BluetoothEnable,
         BluetoothAutopairEnable,
         BluetoothLowEnergyEnable,
         InstaDockClearSettingName,
         InstaDockEnableSettingName,
         InstaDockDistanceSettingName
    ];

    // Indicating whether the left/right Galen earbud has connection with its peer earbud.
    public const string RightEarbudPeerConnectionStatus = "Right Earbud Peer Connection Status";
    /// <summary>
    /// Pairs with the right earbud name above, which carries the shared comment.
    /// </summary>
    public const string LeftEarbudPeerConnectionStatus = "Left Earbud Peer Connection Status";

    /// <summary>
    /// The next two constants hold "State" and "Idle", named as this setting's state and idle-state
    /// strings.
    /// </summary>
    public const string BluetoothCallStatusSettingName = "Headset Call Status";
    public const string BluetoothCallStatusStateName = "State";
    public const string BluetoothCallStatusIdleStateName = "Idle";
    /// <summary>
    /// The underscore-wrapped form sets this apart from every space-separated name here.
    /// </summary>
    public const string AutoModeSettingName = "__AutoModeSetting__";

    /// <summary>
    /// fix for MTR does not work in monitoring mode.
    /// </summary>
    public const string AALAcousticIncidentReport = "AAL Acoustic Incident Report";

    /// <summary>
    /// Product Images Setting - Virtual  setting used for updating Calbelia Capture UI
    /// </summary>

    public const string ProductImagesSettingName = "Product Images";
    /// <summary>
    /// Setting Type string for Enum
    /// </summary>
    public const string EnumSettingType = "enum";
}
