/*
 * Lookup tables that translate monitor VCP sub-function codes, scheduler enums and booleans to and
 * from the display strings and values used elsewhere, one static class per monitor setting. Most
 * string tables come in pairs: a hand-written forward dictionary, and an inverse built from it by
 * the static initializer swapping each key and value through ToDictionary. Static field
 * initializers run in textual order, so each forward map must stay declared above the inverse that
 * reads it. The inverses are built once, so later edits to a forward map at run time do not reach
 * them.
 */
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Defines
{
    /// <summary>
    /// Two hand-written maps between the hotplug detection codes and a bool. Neither is derived
    /// from the other, so adding or changing an entry means editing both lines to keep them mirror
    /// images.
    /// </summary>
    public static class HotPlugDetectionValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool> { { VCPSubFunction.OSD_USB_HOTPLUG_DETECTION_MODE_OFF, false }, { VCPSubFunction.OSD_USB_HOTPLUG_DETECTION_MODE_ON, true } };
        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction> { { false, VCPSubFunction.OSD_USB_HOTPLUG_DETECTION_MODE_OFF }, { true, VCPSubFunction.OSD_USB_HOTPLUG_DETECTION_MODE_ON } };
    }

    /// <summary>
    /// Maps the two power mode codes to their labels, with a derived inverse for turning a label
    /// back into the code to send.
    /// </summary>
    public static class PowerModeValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_POWER_SAVER_MODE, "Power Saver Mode" },
            { VCPSubFunction.OSD_PERFORMANCE_MODE, "Performance Mode" }
        };

        /// <summary>
        /// Built by swapping key and value. ToDictionary throws on a repeated label, which would
        /// fail the whole class's type initializer, so every label in the forward map must be
        /// unique. Lookups here are case-sensitive, so "performance mode" finds nothing.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);
    }

    /// <summary>
    /// Uses the SchedulerAction enum rather than VCP codes, mapping POWER_OFF and SLEEP to their
    /// labels with a derived inverse.
    /// </summary>
    public static class SchedulerActionValues
    {
        public static Dictionary<SchedulerAction, string> SchedulerActionToString = new Dictionary<SchedulerAction, string>
        {
            { SchedulerAction.POWER_OFF, "Power Off" },
            { SchedulerAction.SLEEP, "Sleep" }
        };

        /// <summary>
        /// Case-sensitive inverse. Its labels must stay distinct for the same reason as the other
        /// derived maps.
        /// </summary>
        public static Dictionary<string, SchedulerAction> StringToSchedulerAction = SchedulerActionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);
    }

    /// <summary>
    /// Holds the scheduler's occurrence labels and the per-day codes. Days are kept in three
    /// parallel maps keyed or valued by the same seven day codes.
    /// </summary>
    public static class SchedulerOccurrenceValues
    {
        public static Dictionary<SchedulerOccurrence, string> SchedulerOccurrenceToString = new Dictionary<SchedulerOccurrence, string>
        {
            { SchedulerOccurrence.TODAY, "Today"},
            { SchedulerOccurrence.TOMORROW, "Tomorrow" },
            { SchedulerOccurrence.EVERYDAY, "Everyday" },
            { SchedulerOccurrence.WEEKDAYS, "Weekdays" },
            { SchedulerOccurrence.WEEKENDS, "Weekends" },
            { SchedulerOccurrence.CUSTOM, "Custom" }
        };

        /// <summary>
        /// Inverse of the occurrence labels. "Custom" appears here and also in AudioPresetValues,
        /// but each inverse only needs uniqueness within its own map.
        /// </summary>
        public static Dictionary<string, SchedulerOccurrence> StringToSchedulerOccurrence = SchedulerOccurrenceToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);

        /// <summary>
        /// Short day abbreviations for each scheduler day code. The abbreviations must stay
        /// distinct, because the inverse below is keyed by them; for example "Tu" and "Th" both
        /// start with T and tell Tuesday and Thursday apart.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> SchedulerOccurrenceDayMap = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_SCHEDULER_DAY_SUNDAY, "Su"},
            { VCPSubFunction.OSD_SCHEDULER_DAY_MONDAY, "M" },
            { VCPSubFunction.OSD_SCHEDULER_DAY_TUESDAY, "Tu" },
            { VCPSubFunction.OSD_SCHEDULER_DAY_WEDNESDAY, "W" },
            { VCPSubFunction.OSD_SCHEDULER_DAY_THURSDAY, "Th" },
            { VCPSubFunction.OSD_SCHEDULER_DAY_FRIDAY, "F" },
            { VCPSubFunction.OSD_SCHEDULER_DAY_SATURDAY, "Sa" }
        };

        /// <summary>
        /// Turns an abbreviation such as "Sa" back into OSD_SCHEDULER_DAY_SATURDAY. Matching is
        /// exact and case-sensitive.
        /// </summary>
        public static Dictionary<string, VCPSubFunction> SchedulerOccurrenceDayMapInverse = SchedulerOccurrenceDayMap
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);

        /// <summary>
        /// Pairs each day's code with that day's _OFF code. The map is one-way, so going from an
        /// _OFF code back to its day requires a search over the values.
        /// </summary>
        public static Dictionary<VCPSubFunction, VCPSubFunction> SchedulerOccurrenceDayMapOnOff = new Dictionary<VCPSubFunction, VCPSubFunction>
        {
            { VCPSubFunction.OSD_SCHEDULER_DAY_SUNDAY, VCPSubFunction.OSD_SCHEDULER_DAY_SUNDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_MONDAY, VCPSubFunction.OSD_SCHEDULER_DAY_MONDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_TUESDAY, VCPSubFunction.OSD_SCHEDULER_DAY_TUESDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_WEDNESDAY, VCPSubFunction.OSD_SCHEDULER_DAY_WEDNESDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_THURSDAY, VCPSubFunction.OSD_SCHEDULER_DAY_THURSDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_FRIDAY, VCPSubFunction.OSD_SCHEDULER_DAY_FRIDAY_OFF },
            { VCPSubFunction.OSD_SCHEDULER_DAY_SATURDAY, VCPSubFunction.OSD_SCHEDULER_DAY_SATURDAY_OFF }
        };
    }

    /// <summary>
    /// Hand-written mute maps: true means muted. The two maps must be edited together, like the
    /// other bool pairs.
    /// </summary>
    public static class SpeakerMuteValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool> { { VCPSubFunction.OSD_SPEAKER_UNMUTE, false }, { VCPSubFunction.OSD_SPEAKER_MUTE, true } };
        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction> { { false, VCPSubFunction.OSD_SPEAKER_UNMUTE }, { true, VCPSubFunction.OSD_SPEAKER_MUTE } };
    }

    /// <summary>
    /// Noise cancellation maps in which true means on. Entries are listed on first, but order has
    /// no effect on dictionary lookup.
    /// </summary>
    public static class MicrophoneNoiseCancellationValues
    {
        public static Dictionary<VCPSubFunction, bool> VCPSubFunctionToBool = new Dictionary<VCPSubFunction, bool> { { VCPSubFunction.OSD_MIC_NOISE_CANCEL_ON, true }, { VCPSubFunction.OSD_MIC_NOISE_CANCEL_OFF, false } };
        public static Dictionary<bool, VCPSubFunction> BoolToVCPSubFunction = new Dictionary<bool, VCPSubFunction> { { true, VCPSubFunction.OSD_MIC_NOISE_CANCEL_ON }, { false, VCPSubFunction.OSD_MIC_NOISE_CANCEL_OFF } };
    }

    /// <summary>
    /// Labels for the off setting and levels 1 to 6 of response time, with a derived case-sensitive
    /// inverse.
    /// </summary>
    public static class ResponseTimeValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_RESPONSE_TIME_OFF, "Off" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_1, "Level 1" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_2, "Level 2" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_3, "Level 3" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_4, "Level 4" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_5, "Level 5" },
            { VCPSubFunction.OSD_RESPONSE_TIME_LV_6, "Level 6" }
        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);
    }

    /// <summary>
    /// Labels for the USB-C configuration status codes. It has no inverse map, so these labels are
    /// only read, never parsed back into codes.
    /// </summary>
    public static class UsbcConfigurationStatusValues
    {
        /// <summary>
        /// Always returns true: a code missing from the table falls back to the enum member's name.
        /// For example, OSD_USBC_AUTO_RESOLUTION yields "USB-C Auto", while an unlisted code yields
        /// its own identifier text. A caller cannot use the return value to detect an unknown code.
        /// </summary>
        public static bool GetStringFromVCPSubFunction(VCPSubFunction vcpValue, out string strValue)
        {
            if (!UsbcConfigurationStatusValues.VCPSubFunctionToString.TryGetValue(vcpValue, out strValue))
            {
                strValue = vcpValue.ToString();
            }

            return true;
        }

        /// <summary>
        /// Each label combines resolution, refresh rate and USB generation. The custom entries
        /// carry only the USB generation. The label does not always repeat the code's name text, so
        /// go by the value on the right.
        /// </summary>
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_3840X2160_60HZ, "3840x2160@60Hz USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_3840X2160_30HZ, "3840x2160@30Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_2560X1440_60HZ, "2560x1440@60Hz USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_2560X1440_60HZ, "2560x1440@60Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_3440X1440_100HZ, "3440x1440@100Hz USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_3442X1440_60HZ, "3440x1440@60Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_1920X1200_60HZ, "1920x1200@60Hz USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_1920X1200_60HZ, "1920x1200@60Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_CUSTOM, "USB-C Video USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_CUSTOM, "USB-C Video USB3.0" },
            { VCPSubFunction.OSD_USBC_USB20_VIDEO_RESOLUTION_5120X2160_60HZ, "5120x2160@60Hz USB2.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_5120X2160_60HZ, "5120x2160@60Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_USB30_VIDEO_RESOLUTION_3840X2160_60HZ, "3840x2160@60Hz USB3.0" },
            { VCPSubFunction.OSD_USBC_AUTO_RESOLUTION, "USB-C Auto" },
            { VCPSubFunction.OSD_USBC_USB32_VIDEO_RESOLUTION_CUSTOM, "USB-C Video USB3.2" }

        };
    }

    /// <summary>
    /// HDR labels with an inverse that uses OrdinalIgnoreCase. "on", "ON" and "On" all resolve to
    /// OSD_HDR_ON, so labels that differ only by case would collide and break type initialization.
    /// </summary>
    public static class HDRValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_HDR_OFF, "Off" },
            { VCPSubFunction.OSD_HDR_ON, "On" },
            { VCPSubFunction.OSD_HDR_AUTO, "Auto" }
        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DisplayPort version labels, from 1.1 through 2.1 plus Auto, with a case-sensitive derived
    /// inverse.
    /// </summary>
    public static class PortModeValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_1_1, "DisplayPort 1.1" },
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_1_2, "DisplayPort 1.2" },
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_1_4, "DisplayPort 1.4" },
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_2_0, "DisplayPort 2.0" },
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_2_1, "DisplayPort 2.1" },
            { VCPSubFunction.OSD_DISPLAYPORT_VERSION_AUTO, "DisplayPort Auto" }

        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);
    }

    /// <summary>
    /// Conferencing mode labels, with a case-insensitive inverse like HDRValues, so "zoom" resolves
    /// to OSD_CONFERENCING_MODE_ZOOM.
    /// </summary>
    public static class ConferencingModeValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_CONFERENCING_MODE_ZOOM, "Zoom" },
            { VCPSubFunction.OSD_CONFERENCING_MODE_MICROSOFT_TEAMS, "Microsoft Teams" }
        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Audio preset labels, with a case-sensitive derived inverse. The trailing comma after the
    /// last entry is legal in a collection initializer.
    /// </summary>
    public static class AudioPresetValues
    {
        public static Dictionary<VCPSubFunction, string> VCPSubFunctionToString = new Dictionary<VCPSubFunction, string>
        {
            { VCPSubFunction.OSD_AUDIO_PRESET_MUSIC, "Music" },
            { VCPSubFunction.OSD_AUDIO_PRESET_MOVIE, "Movie" },
            { VCPSubFunction.OSD_AUDIO_PRESET_VOICE, "Voice" },
            { VCPSubFunction.OSD_AUDIO_PRESET_MEDIA, "Media" },
            { VCPSubFunction.OSD_AUDIO_PRESET_HYPERX_GAMING, "HyperX Gaming" },
            { VCPSubFunction.OSD_AUDIO_PRESET_CUSTOM, "Custom" },
            { VCPSubFunction.OSD_AUDIO_PRESET_DTS_MUSIC, "DTS Music" },
            { VCPSubFunction.OSD_AUDIO_PRESET_DTS_VIDEO, "DTS Video" },
        };

        public static Dictionary<string, VCPSubFunction> StringToVCPSubFunction = VCPSubFunctionToString
                                                                                .Select(kvp => new { kvp.Key, kvp.Value })
                                                                                .ToDictionary(x => x.Value, x => x.Key);
    }
}
