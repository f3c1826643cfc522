/*
 * Converts a text count of seconds, or a standard TimeSpan string, into a TimeSpan and throws on
 * anything else.
 */
using System;
using LensControlService.Executors;

namespace LensControlService.DfuExecution;

public class DfuExecutionHelperMethods
{
    public static TimeSpan ConvertSecondsToTime(string secondsInput)
    {
        // Plain integers are split by hand, e.g. "3725" gives 1 hour, 125 seconds left, then 2
        // minutes and 5 seconds (01:02:05).
        if (int.TryParse(secondsInput, out int seconds))
        {
            int hours = seconds / 3600;
            int remainingSecondsAfterHours = seconds % 3600;
            int minutes = remainingSecondsAfterHours / 60;
            int remainingSeconds = remainingSecondsAfterHours % 60;
            return new TimeSpan(0, hours, minutes, remainingSeconds);
        }
        else if (TimeSpan.TryParse(secondsInput, out TimeSpan result))
        {
            return result;
        }

        throw new Exception($"Error parsing seconds to time, input value: {secondsInput}");
    }
}
