/*
 * Pulls the vendor and product ID fields out of a USB device path.
 */
using System;

namespace DisplayManagerCore.Utils
{
    public class UsbMethods
    {
        public static (string vidVal, string pidVal) ExtractVidPid(string devicePath)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                return (null, null);
            }

            string vid = null;
            string pid = null;

            // Splitting on these separators isolates tokens. For example,
            // "\\?\USB#VID_1A2B&PID_3C4D#x" yields "VID_1A2B" and "PID_3C4D", which become
            // ("1A2B", "3C4D"). The prefix match ignores case, but the returned text keeps its
            // original case. If a prefix appears more than once, the last one wins; if it is
            // absent, that half is null.
            var parts = devicePath.Split(new[] { '\\', '&', '#', '?', '=' });
            foreach (var part in parts)
            {
                if (part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase))
                {
                    vid = part.Substring(4);
                }
                else if (part.StartsWith("PID_", StringComparison.OrdinalIgnoreCase))
                {
                    pid = part.Substring(4);
                }
            }

            return (vid, pid);
        }

    }
}
