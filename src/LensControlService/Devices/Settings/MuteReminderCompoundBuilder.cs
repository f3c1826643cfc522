using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Builds compound settings for Mute Reminder combining mode (trigger + operation) with timing (interval).
/// </summary>
internal static class MuteReminderCompoundBuilder
{
    // CwEnum string → trigger value
    internal static readonly Dictionary<string, string> CwValueToTrigger = new()
    {
        ["Off"] = "off",
        ["TimeBased_OnScreenAudible"] = "time_based",
        ["TimeBased_OnScreen"] = "time_based",
        ["TimeBased_Audible"] = "time_based",
        ["VoiceDetect_OnScreenAudible"] = "voice_activated",
        ["VoiceDetect_OnScreen"] = "voice_activated",
        ["VoiceDetect_Audible"] = "voice_activated",
    };

    // CwEnum string → operation value
    internal static readonly Dictionary<string, string> CwValueToOperation = new()
    {
        ["TimeBased_OnScreenAudible"] = "on_screen_and_audible",
        ["TimeBased_OnScreen"] = "on_screen",
        ["TimeBased_Audible"] = "audible",
        ["VoiceDetect_OnScreenAudible"] = "on_screen_and_audible",
        ["VoiceDetect_OnScreen"] = "on_screen",
        ["VoiceDetect_Audible"] = "audible",
    };

    // (trigger, operation) → CwEnum string for building reverse lookup
    internal static readonly Dictionary<(string trigger, string operation), string> TriggerAndOperationToCwValue = new()
    {
        [("off", "")] = "Off",
        [("time_based", "on_screen_and_audible")] = "TimeBased_OnScreenAudible",
        [("time_based", "on_screen")] = "TimeBased_OnScreen",
        [("time_based", "audible")] = "TimeBased_Audible",
        [("voice_activated", "on_screen_and_audible")] = "VoiceDetect_OnScreenAudible",
        [("voice_activated", "on_screen")] = "VoiceDetect_OnScreen",
        [("voice_activated", "audible")] = "VoiceDetect_Audible",
    };

    /// <summary>
    /// Extracts the compound trigger value from a CW Mute Reminder enum value.
    /// </summary>
    internal static string GetTriggerFromCwValue(string cwValue)
    {
        // Null or unrecognised device values read as "off", so an unlisted enum value shows the
        // reminder as off.
        return cwValue != null && CwValueToTrigger.TryGetValue(cwValue, out string trigger)
            ? trigger
            : "off";
    }

    /// <summary>
    /// Extracts the compound operation value from a CW Mute Reminder enum value.
    /// </summary>
    internal static string GetOperationFromCwValue(string cwValue)
    {
        // Unrecognised values default to "on_screen_and_audible". "Off" has no entry and lands
        // here too, so callers ask only when the trigger is not off.
        return cwValue != null && CwValueToOperation.TryGetValue(cwValue, out string operation)
            ? operation
            : "on_screen_and_audible";
    }

    /// <summary>
    /// Maps compound trigger + operation back to the CW Mute Reminder enum value.
    /// </summary>
    internal static string GetCwValueForTriggerAndOperation(string trigger, string operation)
    {
        // "off" wins whatever the operation. The reverse table holds "off" only with an empty
        // operation, so any other pairing would miss it.
        if (trigger == "off")
        {
            return "Off";
        }

        // Tuple keys compare by ordinal string equality, so trigger and operation must match the
        // table's lowercase spelling exactly.
        if (TriggerAndOperationToCwValue.TryGetValue((trigger, operation), out string cwValue))
        {
            return cwValue;
        }

        // Fallback: on_screen_and_audible value for the matching trigger
        return trigger == "voice_activated" ? "VoiceDetect_OnScreenAudible" :
               trigger == "time_based" ? "TimeBased_OnScreenAudible" :
               "Off";
    }

    /// <summary>
    /// Extracts the compound trigger from the device's current Mute Reminder Time value.
    /// Used only for timing-only devices where Mute Reminder enum doesn't exist.
    /// </summary>
    internal static string GetTriggerFromTimingSetting(Setting timeSetting)
    {
        // A missing setting or missing value gives null here, which counts as off.
        string currentValue = timeSetting?.Value?.ToString();

        // Empty, "0" and "Off" in any case all mean no interval, so the device reads as off. Any
        // other value, such as "5", reads as time_based.
        return string.IsNullOrEmpty(currentValue) || currentValue == "0" || currentValue.Equals("Off", StringComparison.OrdinalIgnoreCase)
            ? "off"
            : "time_based";
    }

    /// <summary>
    /// Derives the possible trigger values from the CW enum possible values.
    /// "off" is always included.
    /// </summary>
    internal static List<string> DeriveTriggerPossibleValues(ICollection<string> cwPossibleValues)
    {
        // The order is fixed as off, time_based, voice_activated, whatever order the device lists
        // its values in.
        List<string> triggers = ["off"];

        // The prefix match is case-sensitive, so only values spelled exactly "TimeBased_..." or
        // "VoiceDetect_..." offer the trigger.
        if (cwPossibleValues.Any(v => v.StartsWith("TimeBased_", StringComparison.Ordinal)))
        {
            triggers.Add("time_based");
        }

        if (cwPossibleValues.Any(v => v.StartsWith("VoiceDetect_", StringComparison.Ordinal)))
        {
            triggers.Add("voice_activated");
        }

        return triggers;
    }

    /// <summary>
    /// Derives the possible operation values for time_based trigger from the CW enum possible values.
    /// </summary>
    internal static List<string> DeriveTimedOperationPossibleValues(ICollection<string> cwPossibleValues)
    {
        return DeriveOperationPossibleValues(cwPossibleValues, "TimeBased_");
    }

    /// <summary>
    /// Derives the possible operation values for voice_activated trigger from the CW enum possible values.
    /// </summary>
    internal static List<string> DeriveVoiceOperationPossibleValues(ICollection<string> cwPossibleValues)
    {
        return DeriveOperationPossibleValues(cwPossibleValues, "VoiceDetect_");
    }

    /// <summary>
    /// Builds the Mute Reminder Compound setting from the individual device settings.
    /// Handles both mode devices (with Mute Reminder Settings enum) and timing-only devices
    /// (with Mute Reminder Time but no Mute Reminder Settings enum).
    /// </summary>
    internal static Setting BuildCompoundSetting(Setting muteReminderSetting, Setting timeSetting)
    {
        // Null means the device exposes neither source setting and no compound exists.
        if (muteReminderSetting == null && timeSetting == null)
        {
            return null;
        }

        List<BusListSettingsValueCompound> compoundValue = BuildCompoundValue(muteReminderSetting, timeSetting);
        List<BusListSettingsMetadataCompound> compoundMeta = BuildCompoundMeta(muteReminderSetting, timeSetting);

        return new Setting
        {
            Name = "Mute Reminder Compound",
            ValueCompound = compoundValue,
            Meta = new BusListSettingsMetadata
            {
                Type = "compound",
                Compound = compoundMeta.ToArray(),
                Visible = true,
                Enabled = true,
            }
        };
    }

    /// <summary>
    /// Builds the compound value list from individual setting values.
    /// </summary>
    internal static List<BusListSettingsValueCompound> BuildCompoundValue(Setting muteReminderSetting, Setting timeSetting)
    {
        // Whether the enum setting is present, not its value, picks the mode path. A mode device
        // with a null value still takes it and reads as off.
        bool isModeDevice = muteReminderSetting != null;
        string muteReminderValue = muteReminderSetting?.Value?.ToString();
        string trigger = isModeDevice
            ? GetTriggerFromCwValue(muteReminderValue)
            : GetTriggerFromTimingSetting(timeSetting);

        List<BusListSettingsValueCompound> value = new()
        {
            MakeEnumValue("trigger", trigger)
        };

        if (isModeDevice)
        {
            List<string> cwPossibleValues = muteReminderSetting.Meta.PossibleValues;

            // The entry exists only when the device offers a TimeBased_ value, which keeps value
            // and meta names aligned. It holds null whenever the trigger is not time_based.
            if (DeriveTimedOperationPossibleValues(cwPossibleValues).Count > 0)
            {
                string operationWhenTimed = trigger == "time_based" ? GetOperationFromCwValue(muteReminderValue) : null;
                value.Add(MakeEnumValue("operation_when_timed", operationWhenTimed));
            }

            if (DeriveVoiceOperationPossibleValues(cwPossibleValues).Count > 0)
            {
                string operationWhenVoice = trigger == "voice_activated" ? GetOperationFromCwValue(muteReminderValue) : null;
                value.Add(MakeEnumValue("operation_when_voice_activated", operationWhenVoice));
            }
        }
        else if (timeSetting != null)
        {
            // Timing-only devices: always beep when timed (the only possible operation)
            string operationWhenTimed = trigger == "time_based" ? "on_screen_and_audible" : null;
            value.Add(MakeEnumValue("operation_when_timed", operationWhenTimed));
        }

        // The interval entry exists only when the device has a time setting, matching the meta
        // list.
        if (timeSetting != null)
        {
            string interval = timeSetting.Value?.ToString();
            // The trigger carries the off state, so an Off or "0" interval is replaced by the
            // first real choice. For example, ["Off","5","10"] with value "Off" gives "5".
            if (interval != null &&
                (interval.Equals("Off", StringComparison.OrdinalIgnoreCase) || interval == "0"))
            {
                // This is null when the device offers no other value.
                interval = timeSetting.Meta.PossibleValues.FirstOrDefault(v => !string.Equals(v, "Off", StringComparison.OrdinalIgnoreCase) && v != "0");
            }

            value.Add(MakeEnumValue("interval", interval));
        }

        return value;
    }

    /// <summary>
    /// Builds the compound metadata list from individual setting metadata.
    /// </summary>
    internal static List<BusListSettingsMetadataCompound> BuildCompoundMeta(Setting muteReminderSetting, Setting timeSetting)
    {
        bool isModeDevice = muteReminderSetting != null;
        List<BusListSettingsMetadataCompound> meta = new();

        // trigger: always present
        List<string> triggerValues = isModeDevice
            ? DeriveTriggerPossibleValues(muteReminderSetting.Meta.PossibleValues)
            : ["off", "time_based"];
        // Timing-only devices get the fixed list ["off","time_based"], because they cannot detect
        // voice.
        meta.Add(MakeEnumMeta("trigger", triggerValues));

        if (isModeDevice)
        {
            List<string> cwPossibleValues = muteReminderSetting.Meta.PossibleValues;
            List<string> timedOperations = DeriveTimedOperationPossibleValues(cwPossibleValues);
            if (timedOperations.Count > 0)
            {
                meta.Add(MakeEnumMeta("operation_when_timed", timedOperations));
            }

            List<string> voiceOperations = DeriveVoiceOperationPossibleValues(cwPossibleValues);
            if (voiceOperations.Count > 0)
            {
                meta.Add(MakeEnumMeta("operation_when_voice_activated", voiceOperations));
            }
        }
        else if (timeSetting != null)
        {
            // Timing-only devices: always beep when timed (only possible operation)
            meta.Add(MakeEnumMeta("operation_when_timed", ["on_screen_and_audible"]));
        }

        // interval: remove "Off" when "off" is covered by trigger
        if (timeSetting != null)
        {
            // "Off" in any case is dropped because trigger "off" already covers it. For example,
            // ["Off","5","10"] becomes ["5","10"].
            List<string> intervalValues = timeSetting.Meta.PossibleValues
                .Where(v => !string.Equals(v, "Off", StringComparison.OrdinalIgnoreCase))
                .ToList();
            meta.Add(MakeEnumMeta("interval", intervalValues));
        }

        return meta;
    }

    /// <summary>
    /// Only values with the prefix count. Unknown suffixes and repeats are dropped, and first-seen
    /// order is kept. With prefix "TimeBased_",
    /// ["Off","TimeBased_Audible","VoiceDetect_OnScreen","TimeBased_OnScreen"] gives
    /// ["audible","on_screen"].
    /// </summary>
    private static List<string> DeriveOperationPossibleValues(ICollection<string> cwPossibleValues, string prefix)
    {
        List<string> operations = new();
        foreach (string cwValue in cwPossibleValues)
        {
            if (cwValue.StartsWith(prefix, StringComparison.Ordinal))
            {
                string suffix = cwValue.Substring(prefix.Length);
                string operation = suffix switch
                {
                    "OnScreenAudible" => "on_screen_and_audible",
                    "OnScreen" => "on_screen",
                    "Audible" => "audible",
                    _ => null
                };
                if (operation != null && !operations.Contains(operation))
                {
                    operations.Add(operation);
                }
            }
        }

        return operations;
    }

    /// <summary>
    /// Value and ValueEnum carry the same string. SetAsync reads Value first and falls back to
    /// ValueEnum, so either field round-trips.
    /// </summary>
    private static BusListSettingsValueCompound MakeEnumValue(string name, string value)
    {
        return new BusListSettingsValueCompound
        {
            Name = name,
            Value = value,
            ValueEnum = value,
            Type = "enum"
        };
    }

    private static BusListSettingsMetadataCompound MakeEnumMeta(string name, List<string> possibleValues)
    {
        return new BusListSettingsMetadataCompound
        {
            Name = name,
            Type = "enum",
            PossibleValues = possibleValues
        };
    }
}
