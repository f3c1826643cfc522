/*
 * Converts between VCPSubFunction codes and the application's own strings and bools, and between
 * scheduler enums and their strings. Each static *Values class holds one dictionary per direction
 * for one monitor feature, and FeatureValuesDefines chooses a table with a switch on FeatureName.
 * It then returns the looked-up value or a fallback. Unmatched input gives one of three results,
 * depending on the method: a -1 marker code, the enum's zero default, or a false return. Callers
 * need to know which one a method uses.
 */
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Holds the static entry points. Each method only selects a per-feature table and reads it; no
    /// state is kept between calls, apart from the shared public static dictionaries it reads.
    /// </summary>
    public class FeatureValuesDefines
    {
        /// <summary>
        /// For Vcp Subfunction utils
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, string value)
        {
            // Starts as -1 so that a feature with no case in the switch returns -1, not a real
            // code.
            VCPSubFunction temp = (VCPSubFunction)(-1);
            switch (feature)
            {
                case FeatureName.BlackStretch:
                    // TryGetValue writes default(VCPSubFunction) into temp on a miss, so temp is
                    // set back to -1. Without the reset, an unmatched string would return the
                    // enum's zero value instead of the marker. Keys use the default string
                    // comparer, so "low" misses where "Low" matches, and a null value throws
                    // ArgumentNullException.
                    if (!BlackStrechValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                case FeatureName.PowerMode:
                    // The same lookup-and-reset pattern as BlackStretch, using the PowerMode
                    // table. Each string case repeats it so that every miss ends at -1.
                    if (!PowerModeValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                case FeatureName.ResponseTime:
                    if (!ResponseTimeValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                case FeatureName.HDR:
                    if (!HDRValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                case FeatureName.PortMode:
                    if (!PortModeValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                case FeatureName.ConferencingMode:
                    if (!ConferencingModeValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;
                // AudioPreset shares the reset pattern. Its table is read here and in
                // GetVCPSubFunctionString, so both directions must stay in step.
                case FeatureName.AudioPreset:
                    if (!AudioPresetValues.StringToVCPSubFunction.TryGetValue(value, out temp)) temp = (VCPSubFunction)(-1);
                    break;

                // Features that have no string-to-code table here, such as ColorPreset and
                // InputSource, fall through and keep -1.
                default:
                    break;
            }
            return temp;
        }

        /// <summary>
        /// Bool overload for on/off features. It maps true/false to the feature's code through each
        /// table's BoolToVCPSubFunction.
        /// </summary>
        public static VCPSubFunction GetVCPSubFunction(FeatureName feature, bool value)
        {
            // -1 is returned only for features that reach the default branch.
            VCPSubFunction temp = (VCPSubFunction)(-1);
            switch (feature)
            {
                case FeatureName.DynamicContrast:
                    // Unlike the string overload, a miss is not reset to -1 here. Every table used
                    // in this switch holds both a true and a false key, so the lookup always
                    // succeeds for the listed features.
                    DynamicContrastValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.AutoSwitchInputSource:
                    AutoInputSwitchValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.SystemMute:
                    SpeakerMuteValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.HotPlugDetection:
                    HotPlugDetectionValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.AINoiseCancellation:
                    MicrophoneNoiseCancellationValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.AutoSleep:
                    AutoSleepValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.AutoBrightness:
                    AutoBrightnessValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                case FeatureName.ITAdminDisableDisplayCamera:
                    // For this feature true maps to DisableDisplayCamera_StartEnabled and false to
                    // DisableDisplayCamera_StartDisabled. The bool therefore follows "start
                    // enabled", not "disabled".
                    ITAdminDisableDisplayCameraValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;
                   
                case FeatureName.DisableDisplayCamera:
                    // Here true maps to DisableDisplayCamera and false to EnableDisplayCamera, so
                    // true means the camera is disabled.
                    DisableDisplayCameraValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;
                   
                case FeatureName.DisableDisplaySpeaker:
                    // true maps to DisableAudioSpeaker, so true means the speaker is disabled.
                    DisableDisplaySpeakerValues.BoolToVCPSubFunction.TryGetValue(value, out temp);
                    break;

                default:
                    break;
            }
            return temp;
        }

        /// <summary>
        /// Turns a code read for a feature into display text. The return value tells whether text
        /// was found.
        /// </summary>
        public static bool GetVCPSubFunctionString(FeatureName feature, VCPSubFunction value, out string strValue)
        {
            // Only the default branch reaches the final return, so that path always returns false.
            bool ret = false;
            switch (feature)
            {
                case FeatureName.BlackStretch:
                    // On a miss TryGetValue sets strValue to null and returns false. The "Unknown"
                    // text is produced only for unlisted features.
                    return BlackStrechValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.ColorPreset:
                    // ColorValues.GetStringFromVCPSubFunction always returns true. An unlisted
                    // color code still gets text, as an "Others" label followed by the code.
                    return ColorValues.GetStringFromVCPSubFunction(value, out strValue);
                case FeatureName.InputSource:
                    // InputSource wraps a plain TryGetValue, so an unknown input code returns
                    // false with strValue null.
                    return InputSourceValues.GetStringFromVCPSubFunction(value, out strValue);
                case FeatureName.PowerMode:
                    return PowerModeValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.ResponseTime:
                    return ResponseTimeValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.UsbcConfigurationStatus:
                    // UsbcConfigurationStatus goes through its own lookup class. Like ColorPreset
                    // and InputSource, it uses a method here instead of a dictionary field.
                    return UsbcConfigurationStatusValues.GetStringFromVCPSubFunction(value, out strValue);
                case FeatureName.HDR:
                    return HDRValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.PortMode:
                    return PortModeValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.ConferencingMode:
                    return ConferencingModeValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                case FeatureName.AudioPreset:
                    return AudioPresetValues.VCPSubFunctionToString.TryGetValue(value, out strValue);
                default:
                    // Any feature outside the switch gets "Unknown" and a false return, so callers
                    // can show the text even when the return is false.
                    strValue = "Unknown";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reverse of the bool overload of GetVCPSubFunction. It turns a code read for an on/off
        /// feature back into true or false.
        /// </summary>
        public static bool GetVCPSubFunctionBool(FeatureName feature, VCPSubFunction value, out bool boolValue)
        {
            bool ret = false;
            switch (feature)
            {
                case FeatureName.DynamicContrast:
                    // TryGetValue returns false and sets boolValue to false when the code is not
                    // one of the table's two entries. For example, DynamicContrast with
                    // AutoBrightness_On reports false/false.
                    return DynamicContrastValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.AutoSwitchInputSource:
                    return AutoInputSwitchValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.HotPlugDetection:
                    return HotPlugDetectionValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.AINoiseCancellation:
                    return MicrophoneNoiseCancellationValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.AutoSleep:
                    return AutoSleepValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.SystemMute:
                    return SpeakerMuteValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.AutoBrightness:
                    return AutoBrightnessValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.ITAdminDisableDisplayCamera:
                    return ITAdminDisableDisplayCameraValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                case FeatureName.DisableDisplaySpeaker:
                    // DisableDisplayCamera has no case here, because its table holds
                    // WebCamStatusToBool and not VCPSubFunctionToBool. Its codes fall to the
                    // default branch.
                    return DisableDisplaySpeakerValues.VCPSubFunctionToBool.TryGetValue(value, out boolValue);
                default:
                    // The default branch reports false both as the result and as the value, so a
                    // false value alone cannot tell "off" from "not handled".
                    boolValue = false;
                    break;
            }
            return ret;
        }
        /// <summary>
        /// For scheduler utils
        /// </summary>
        /// <param name="occurrence"></param>
        /// <param name="strValue"></param>
        /// <returns></returns>
        public static bool GetSchedulerOccurrenceString(SchedulerOccurrence occurrence, out string strValue)
        {
            // Initialize output parameter
            strValue = string.Empty;

            // The out value stays string.Empty on a miss, never null, because it is set before the
            // lookup and only replaced on a hit.
            if (SchedulerOccurrenceValues.SchedulerOccurrenceToString.TryGetValue(occurrence, out string temp))
            {
                strValue = temp;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses a stored occurrence string. It returns the enum's zero default when the string is
        /// not in the table, so a miss cannot be told apart from a value that maps to zero.
        /// </summary>
        public static SchedulerOccurrence GetSchedulerOccurrence(string value)
        {
            // A null value throws ArgumentNullException from Dictionary, and the match is
            // case-sensitive.
            SchedulerOccurrenceValues.StringToSchedulerOccurrence.TryGetValue(value, out SchedulerOccurrence temp);
            return temp;
        }

        /// <summary>
        /// Works the same way as GetSchedulerOccurrenceString: the out value is string.Empty on a
        /// miss and the table's text on a hit.
        /// </summary>
        public static bool GetSchedulerActionString(SchedulerAction action, out string strValue)
        {
            // Initialize output parameter
            strValue = string.Empty;

            if (SchedulerActionValues.SchedulerActionToString.TryGetValue(action, out string temp))
            {
                strValue = temp;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as GetSchedulerOccurrence, for actions. An unknown or wrongly cased string returns
        /// default(SchedulerAction) with no signal.
        /// </summary>
        public static SchedulerAction GetSchedulerAction(string value)
        {
            SchedulerActionValues.StringToSchedulerAction.TryGetValue(value, out SchedulerAction temp);
            return temp;
        }
    }

    /// <summary>
    /// Two-way table for the four black-stretch levels. The two dictionaries mirror each other, so
    /// a level added to one must also be added to the other, or round trips through
    /// GetVCPSubFunction and GetVCPSubFunctionString will miss.
    /// </summary>
    public static class BlackStrechValues
    {
        /// <summary>
        /// Public static and mutable, so the instance is shared by every caller in the process, and
        /// any change made at runtime affects all later lookups.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.Off, "Off" },
            { VCPSubFunction.Low, "Low" },
            { VCPSubFunction.Medium, "Medium" },
            { VCPSubFunction.High, "High" },
        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = new Dictionary<string, VCPSubFunction>
        {
            { "Off",    VCPSubFunction.Off },
            { "Low",    VCPSubFunction.Low },
            { "Medium", VCPSubFunction.Medium},
            { "High",   VCPSubFunction.High },
        };
    }

    public static class DynamicContrastValues
    {
        /// <summary>
        /// The plain AiAutoLighting code stands for off and AiAutoLighting_ON for on.
        /// </summary>
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.AiAutoLighting,    false },
            { VCPSubFunction.AiAutoLighting_ON, true  },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  false,     VCPSubFunction.AiAutoLighting },
            {  true,      VCPSubFunction.AiAutoLighting_ON},
        };
    }

    /// <summary>
    /// On/off table pair read by both bool methods for AutoBrightness.
    /// </summary>
    public static class AutoBrightnessValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.AutoBrightness_Off, false },
            { VCPSubFunction.AutoBrightness_On,  true  },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  false,   VCPSubFunction.AutoBrightness_Off },
            {  true,    VCPSubFunction.AutoBrightness_On},
        };
    }

    /// <summary>
    /// On/off table pair for AutoSleep. Both directions must list the same two codes for round
    /// trips to hold.
    /// </summary>
    public static class AutoSleepValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.AutoSleepOff, false },
            { VCPSubFunction.AutoSleepOn, true },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  false,   VCPSubFunction.AutoSleepOff },
            {  true,    VCPSubFunction.AutoSleepOn},
        };
    }

    public static class ITAdminDisableDisplayCameraValues
    {
        /// <summary>
        /// true is StartEnabled and false is StartDisabled, which is the reverse sense of the
        /// DisableDisplayCamera and DisableDisplaySpeaker tables.
        /// </summary>
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.DisableDisplayCamera_StartEnabled, true },
            { VCPSubFunction.DisableDisplayCamera_StartDisabled, false },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  true,   VCPSubFunction.DisableDisplayCamera_StartEnabled },
            {  false,    VCPSubFunction.DisableDisplayCamera_StartDisabled},
        };
    }

    /// <summary>
    /// Only the bool-to-code direction uses VCPSubFunction. The reverse direction is keyed by
    /// WebCamStatus, and FeatureValuesDefines does not read it.
    /// </summary>
    public static class DisableDisplayCameraValues
    {
        /// <summary>
        /// DisableWebCam maps to true, matching BoolToVCPSubFunction where true selects
        /// DisableDisplayCamera. EableWebCam maps to false.
        /// </summary>
        public static Dictionary<WebCamStatus, bool> WebCamStatusToBool = new Dictionary<WebCamStatus, bool>
        {
            { WebCamStatus.DisableWebCam, true },
            { WebCamStatus.EableWebCam, false },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  true,    VCPSubFunction.DisableDisplayCamera },
            {  false,   VCPSubFunction.EnableDisplayCamera},
        };
    }

    /// <summary>
    /// In this table true means the speaker is disabled. Both directions agree on that sense.
    /// </summary>
    public static class DisableDisplaySpeakerValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.EnableAudioSpeaker, false },
            { VCPSubFunction.DisableAudioSpeaker, true },
        };

        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  false,    VCPSubFunction.EnableAudioSpeaker },
            {  true,     VCPSubFunction.DisableAudioSpeaker},
        };
    }

    public static class InputSourceValues
    {
        /// <summary>
        /// Returns the TryGetValue result unchanged. strValue is null when the input code is not
        /// listed.
        /// </summary>
        public static bool GetStringFromVCPSubFunction(VCPSubFunction vcpValue, out string strValue)
        {
            // Try to get the corresponding string from the dictionary
            if (!VCPSubFunctionToString.TryGetValue(vcpValue, out strValue))
            {
                // Handle the case where the vcpValue is not found
                return false;
            }

            return true;
        }
        /// <summary>
        /// Video input codes are mapped to fixed labels. Two codes can share a base label, for
        /// example USBCVideoSource1 as "USB-C Video 1" and USBC3_1 as "USB-C Video 1(Thunderbolt
        /// 4)", so a code's label alone does not pin down which code it came from.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.RGB1, "VGA1" },
            { VCPSubFunction.RGB2, "VGA2" },
            { VCPSubFunction.DVI1, "DVI 1" },
            { VCPSubFunction.DVI2, "DVI 2" },
            { VCPSubFunction.CompositeVideo1, "Composite video 1" },
            { VCPSubFunction.CompositeVideo2, "Composite video 2" },
            { VCPSubFunction.S_Video1, "S-Video-1" },
            { VCPSubFunction.S_Video2, "S-Video-2" },
            { VCPSubFunction.Tuner1, "Tuner-1" },
            { VCPSubFunction.Tuner2, "Tuner-2" },
            { VCPSubFunction.Tuner3, "Tuner-3" },
            { VCPSubFunction.Component1, "Component 1" },
            { VCPSubFunction.Component2, "Component 2" },
            { VCPSubFunction.Component3, "Component 3" },
            { VCPSubFunction.DisplayPort1, "DisplayPort 1" },
            { VCPSubFunction.DisplayPort2, "DisplayPort 2" },
            { VCPSubFunction.HDMI1, "HDMI 1" },
            { VCPSubFunction.HDMI2, "HDMI 2" },
            { VCPSubFunction.USBCVideoSource1, "USB-C Video 1" },
            { VCPSubFunction.USBCVideoSource2, "USB-C Video 2" },
            { VCPSubFunction.USBC3_1, "USB-C Video 1(Thunderbolt 4)" },
            { VCPSubFunction.USBC3_2, "USB-C Video 2(Thunderbolt 4)" },
        };
    }

    /// <summary>
    /// Color presets are grouped by category. Text for a code is built as "category text:preset
    /// text".
    /// </summary>
    public static class ColorValues
    {
        /// <summary>
        /// The Description attributes supply the category part of the label through
        /// TryGetDescription. Others has no entry in the table below and is used only as the
        /// fallback label.
        /// </summary>
        public enum ColorPresetCategory
        {
            [System.ComponentModel.Description("TRADITIONAL")]
            Traditional,
            [System.ComponentModel.Description("CALIBRATED")]
            Calibrated,
            [System.ComponentModel.Description("LOW BLUE LIGHT")]
            LowBlueLight,
            [System.ComponentModel.Description("OTHERS")]
            Others
        };

        /// <summary>
        /// Always returns true. A code found in a category becomes that category's text plus the
        /// preset text; any other code becomes the Others text plus the enum's name.
        /// </summary>
        public static bool GetStringFromVCPSubFunction(VCPSubFunction vcpValue, out string strValue)
        {
            // Initialize the output parameter
            strValue = string.Empty;
            var tempStr = string.Empty;
            // The loop has no break, so each match overwrites strValue. If a code were listed
            // under two categories, the last one enumerated would win.
            foreach (var categoryPair in VCPSubFunctionToString)
            {
                if (categoryPair.Value.TryGetValue(vcpValue, out tempStr))
                {
                    // The category text is taken without checking the result. If TryGetDescription
                    // fails, description is whatever that method leaves in its out value.
                    DisplayManagerCore.Utils.EnumExtensions.TryGetDescription(categoryPair.Key, out string description);
                    // The code's own description, if TryGetDescription finds one, takes priority
                    // over the table's text. Otherwise the table's text is used. For Photo under
                    // Traditional, the result is the category text, then ":", then either Photo's
                    // description or "Photo".
                    if (DisplayManagerCore.Utils.EnumExtensions.TryGetDescription(vcpValue, out string subDescription))
                    {
                        strValue = description + ":" + subDescription;
                    }
                    else
                    {
                        strValue = description + ":" + tempStr;
                    }
                }
            }

            // The corresponding color preset is not supported
            if (string.IsNullOrEmpty(strValue))
            {
                // Reached only when no category matched, since any match leaves at least ":" in
                // strValue.
                DisplayManagerCore.Utils.EnumExtensions.TryGetDescription(ColorPresetCategory.Others, out string description);
                // Interpolating vcpValue gives the enum member's name, or its number if the value
                // has no named member.
                strValue = $"{description}:{vcpValue}";
            }
            return true;
        }

        /// <summary>
        /// Maps a category to the codes and labels it holds, and is searched category by category
        /// by GetStringFromVCPSubFunction. There is no reverse table, so color presets cannot be
        /// set from a string through GetVCPSubFunction.
        /// </summary>
        public static Dictionary<ColorPresetCategory, Dictionary<VCPSubFunction, string>> VCPSubFunctionToString  = new Dictionary<ColorPresetCategory, Dictionary<VCPSubFunction, string>>
        {
            { ColorPresetCategory.Traditional, new Dictionary<VCPSubFunction, string>{
            { VCPSubFunction.CoolColorTemperatures, "Cool" },
            { VCPSubFunction.WarmColorTemperatures, "Warm" },
            { VCPSubFunction.NeutralColorTemperatures, "Neutral" },
            { VCPSubFunction.Full_Native, "Full/Native" },
            { VCPSubFunction.CustomRGB, "Custom RGB" },
            { VCPSubFunction.HPEnhance_Plus, "HP Enhance +" },
            { VCPSubFunction.ColorMatch, "Color Match" },
            { VCPSubFunction.Photo, "Photo" },
            { VCPSubFunction.Multimedia, "Multimedia" },
            { VCPSubFunction.Cinema, "Cinema" },
            { VCPSubFunction.Gaming, "Gaming" },
            { VCPSubFunction.Movie, "Movie" },
            { VCPSubFunction.Standard, "Standard" },
            { VCPSubFunction.Vivid, "Vivid" },
            { VCPSubFunction.MovieOrCinema, "Movie or Cinema" },
            { VCPSubFunction.Pre830Photo, "Photo (Legacy)" },
            { VCPSubFunction.Pre830Gaming, "Gaming (Legacy)" },
            { VCPSubFunction.Pre830HPEnhancePlus, "HP Enhance+ (Legacy)" },
            { VCPSubFunction.Pre830Technicolor, "Technicolor (Legacy)" },
            { VCPSubFunction.Pre830Multimedia, "Multimedia (Legacy)" },
            { VCPSubFunction.Pre830Warm, "Warm (Legacy)" },
            { VCPSubFunction.Pre830Neutral_Standard, "Neutral or Standard (Legacy)" },
            { VCPSubFunction.Pre830Cool, "Cool(Legacy)" },
            { VCPSubFunction.sRGB, "sRGB (Legacy)"},
            { VCPSubFunction.Native, "Panel Native" },
            { VCPSubFunction.CinemaLegacyPreset, "Cinema (Legacy Preset)" },
            { VCPSubFunction.WarmLegacyPreset, "Warm(5000)" },
            { VCPSubFunction.NeutralStandardLegacyPreset1, "Standard / Neutral (6500)" },
            { VCPSubFunction.CoolLegacyPreset, "Cool (9300)" },
            { VCPSubFunction.GamingLegacyPreset, "Gaming (Legacy Preset)" },
            { VCPSubFunction.VividLegacyPreset, "Vivid (Legacy Preset)" },
            { VCPSubFunction.CustomColorGammaOrRGB, "Custom Color (RGB)" },
            { VCPSubFunction.HPEnhancePlusLegacyPreset, "HP Enhance+ (Legacy Preset)" },
            { VCPSubFunction.SDR_Custom_1, "SDR Custom 1" },
            { VCPSubFunction.SDR_Custom_2, "SDR Custom 2" },
            { VCPSubFunction.SDR_Custom_3, "SDR Custom 3" },
            { VCPSubFunction.SDR_Custom_4, "SDR Custom 4" },
            { VCPSubFunction.SDR_Custom_5, "SDR Custom 5" },
            { VCPSubFunction.SDR_LOW_BLUE, "SDR Low Blue Light" },
            { VCPSubFunction.Custom_1, "Custom 1" },
            { VCPSubFunction.Custom_2, "Custom 2" },
            { VCPSubFunction.Custom_3, "Custom 3" },
            { VCPSubFunction.Custom_4, "Custom 4" },
            { VCPSubFunction.Custom_5, "Custom 5" },
            { VCPSubFunction.Custom_6, "Custom 6" },
            { VCPSubFunction.Custom_7, "Custom 7" },
            } },
            { ColorPresetCategory.Calibrated, new Dictionary<VCPSubFunction, string>{  
            { VCPSubFunction.sRGB_chas, "sRGB" },
            { VCPSubFunction.sRGB_D65, "sRGB (D65)" },
            { VCPSubFunction.sRGB_D50, "sRGB (D50)" },
            { VCPSubFunction.DisplayP3_Photo, "Photography (P3 D65)" },
            { VCPSubFunction.DisplayP3_D65, "P3 (D65)" },
            { VCPSubFunction.Adobe_RGB, "Adobe RGB" },
            { VCPSubFunction.Adobe_RGB_D50, "Adobe RGB (D50)" },
            { VCPSubFunction.Adobe_RGB_D65, "Adobe RGB (D65)" },
            { VCPSubFunction.BT2020, "BT.2020" },
            { VCPSubFunction.BT601, "BT.601" },
            { VCPSubFunction.BT709_chas, "BT.709" },
            { VCPSubFunction.BT709_D65, "BT.709 (D65)" },
            { VCPSubFunction.Rec709, "Rec.709" },
            { VCPSubFunction.sRGB_D50_Web, "Design for print (sRGB D50)" },
            { VCPSubFunction.sRGB_D65_Web, "Design for web (sRGB D65)" },
            { VCPSubFunction.DICOM, "DICOM" },
            { VCPSubFunction.DisplayP3_D65_Extra, "Display P3" },
            { VCPSubFunction.EPD, "EPD" },
            { VCPSubFunction.HD_Video, "HD video (BT.709)" },
            { VCPSubFunction.HLG, "HLG" },
            { VCPSubFunction.User_Calibrated_Presets1, "User Calibrated Preset 1" },
            { VCPSubFunction.User_Calibrated_Presets2, "User Calibrated Preset 2" },
            { VCPSubFunction.User_Calibrated_Presets3, "User Calibrated Preset 3" },
            { VCPSubFunction.User_Calibrated_Presets4, "User Calibrated Preset 4" },
            { VCPSubFunction.User_Calibrated_Presets5, "User Calibrated Preset 5" },
            { VCPSubFunction.User_Calibrated_Presets6, "User Calibrated Preset 6" },
            { VCPSubFunction.User_Calibrated_Presets7, "User Calibrated Preset 7" },
            { VCPSubFunction.User_Calibrated_Presets8, "User Calibrated Preset 8" },
            { VCPSubFunction.User_Calibrated_Presets9, "User Calibrated Preset 9" },
            { VCPSubFunction.User_Calibrated_Presets10, "User Calibrated Preset 10" },
            { VCPSubFunction.User_Calibrated_Presets11, "User Calibrated Preset 11" },
            { VCPSubFunction.User_Calibrated_Presets12, "User Calibrated Preset 12" },
            { VCPSubFunction.User_Calibrated_Presets13, "User Calibrated Preset 13" },
            { VCPSubFunction.User_Calibrated_Presets14, "User Calibrated Preset 14" },
            { VCPSubFunction.User_Calibrated_Presets15, "User Calibrated Preset 15" },
            { VCPSubFunction.User_Calibrated_Presets16, "User Calibrated Preset 16" },
            }},
            { ColorPresetCategory.LowBlueLight, new Dictionary<VCPSubFunction, string>{  
            { VCPSubFunction.LowBlueLight, "Low Blue Light" },
            { VCPSubFunction.Night, "Night" },
            { VCPSubFunction.Reading, "Reading" },
            { VCPSubFunction.Reading_Mode, "Reading Mode" },
            { VCPSubFunction.Pre830LowBlueLight, "Low Blue Light (Legacy)" },
            { VCPSubFunction.Pre830LowBlueLight_Reading, "Reading (Legacy)" },
            { VCPSubFunction.Pre830LowBlueLight_Night, "Night (Legacy)" },
            { VCPSubFunction.LowBlueLightLegacyPreset, "Low Blue Light (Legacy Preset)" },
            }}
        };
    }

    public static class AutoInputSwitchValues
    {
        /// <summary>
        /// On/off table for automatic input switching, read under the AutoSwitchInputSource
        /// feature. AutoInputsOn is true and AutoInputsOff is false.
        /// </summary>
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool>
        {
            { VCPSubFunction.AutoInputsOn, true },
            { VCPSubFunction.AutoInputsOff, false },
        };

        /// <summary>
        /// Mirror of VCPSubFunctionToBool. Both must keep the same two codes so a bool written and
        /// then read back gives the same value.
        /// </summary>
        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction>
        {
            {  true,    VCPSubFunction.AutoInputsOn },
            {  false,   VCPSubFunction.AutoInputsOff},
        };
    }
}
