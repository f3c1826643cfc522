namespace LensControlService.Devices.Settings;

/// <summary>
/// Physical values to send to the device for Mute Reminder / timing settings.
/// A null property means that setting should not be changed.
/// </summary>
internal record MuteReminderPhysicalUpdate(
    string MuteReminderValue,
    string MuteReminderTimeValue);

/// <summary>
/// Resolves compound trigger/operation/interval changes into physical CW setting values.
/// No side effects, pure business logic.
/// </summary>
internal static class MuteReminderCompoundResolver
{
    internal const string DefaultInterval = "1 minute";

    /// <summary>
    /// Resolves a trigger change into physical setting values.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveTriggerChange(
        string newTrigger,
        string muteReminderCurrentValue,
        ICollection<string> muteReminderPossibleValues,
        string muteReminderTimeCurrentValue)
    {
        // A non-null list of possible values marks a device with a mode setting; null means the
        // device only has the timing setting, so the trigger is expressed through the interval
        // alone.
        if (muteReminderPossibleValues != null)
        {
            return ResolveTriggerChangeForModeDevice(newTrigger, muteReminderCurrentValue, muteReminderPossibleValues);
        }

        return ResolveTriggerChangeForTimingOnlyDevice(newTrigger, muteReminderTimeCurrentValue);
    }

    /// <summary>
    /// Resolves an operation change when timed into a physical setting value.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveTimedOperationChange(string newOperation)
    {
        return new MuteReminderPhysicalUpdate(
            MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation("time_based", newOperation),
            null);
    }

    /// <summary>
    /// Resolves an operation change when voice activated into a physical setting value.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveVoiceOperationChange(string newOperation)
    {
        return new MuteReminderPhysicalUpdate(
            MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation("voice_activated", newOperation),
            null);
    }

    /// <summary>
    /// Resolves an interval change into a physical setting value.
    /// Rejects "Off" and "0" — those are trigger decisions.
    /// </summary>
    internal static MuteReminderPhysicalUpdate ResolveIntervalChange(string newInterval)
    {
        // "Off" matches in any case, but "0" only exactly. Turning the reminder off must go
        // through ResolveTriggerChange.
        if (string.Equals(newInterval, "Off", StringComparison.OrdinalIgnoreCase) || string.Equals(newInterval, "0", StringComparison.Ordinal))
        {
            throw new ArgumentException("Interval cannot be set to Off or 0 from UI", nameof(newInterval));
        }

        return new MuteReminderPhysicalUpdate(null, newInterval);
    }

    private static MuteReminderPhysicalUpdate ResolveTriggerChangeForModeDevice(
        string newTrigger,
        string muteReminderCurrentValue,
        ICollection<string> muteReminderPossibleValues)
    {
        // Compared case-sensitively, unlike the "Off" checks on physical values.
        if (newTrigger == "off")
        {
            // The interval is left untouched, so re-enabling later keeps the old timing.
            return new MuteReminderPhysicalUpdate("Off", null);
        }

        // Keeps the current operation across a trigger switch, so only the trigger part of the
        // value changes.
        string currentOperation = MuteReminderCompoundBuilder.GetOperationFromCwValue(muteReminderCurrentValue);
        string muteReminderValue = FindBestMuteReminderValue(newTrigger, currentOperation, muteReminderPossibleValues);
        return new MuteReminderPhysicalUpdate(muteReminderValue, null);
    }

    private static MuteReminderPhysicalUpdate ResolveTriggerChangeForTimingOnlyDevice(
        string newTrigger,
        string muteReminderTimeCurrentValue)
    {
        if (newTrigger == "off")
        {
            return new MuteReminderPhysicalUpdate(null, "Off");
        }

        // Enabling: set a default interval if currently off
        if (IsOffOrEmpty(muteReminderTimeCurrentValue))
        {
            return new MuteReminderPhysicalUpdate(null, DefaultInterval);
        }

        // Already running with an interval: both nulls mean nothing is sent.
        return new MuteReminderPhysicalUpdate(null, null);
    }

    /// <summary>
    /// Looks up the CW enum value for the given trigger + operation combination.
    /// If the combination is invalid, finds the first valid value for that trigger.
    /// </summary>
    private static string FindBestMuteReminderValue(string newTrigger, string currentOperation, ICollection<string> muteReminderPossibleValues)
    {
        string muteReminderValue = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(newTrigger, currentOperation);
        if (muteReminderPossibleValues.Contains(muteReminderValue))
        {
            return muteReminderValue;
        }

        // Invalid combination — try on_screen_and_audible as default
        string fallback = MuteReminderCompoundBuilder.GetCwValueForTriggerAndOperation(newTrigger, "on_screen_and_audible");
        if (muteReminderPossibleValues.Contains(fallback))
        {
            return fallback;
        }

        // Last resort: first possible value with matching trigger
        string triggerPrefix = newTrigger == "time_based" ? "TimeBased_" : "VoiceDetect_";
        // Any trigger other than "time_based" uses the voice prefix. First throws
        // InvalidOperationException if no possible value carries the prefix.
        return muteReminderPossibleValues.First(v => v.StartsWith(triggerPrefix, StringComparison.Ordinal));
    }

    private static bool IsOffOrEmpty(string value)
    {
        return string.IsNullOrEmpty(value) || value == "0" || value.Equals("Off", StringComparison.OrdinalIgnoreCase);
    }
}
