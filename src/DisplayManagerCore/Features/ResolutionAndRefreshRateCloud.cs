/*
 * Offers every resolution and refresh-rate pair the display supports as mode strings such as "3840
 * x 2160 60 hz", and reads or sets the current mode in that same format. The constructor asks the
 * display for a map from refresh rate to the resolutions available at it, then inverts and sorts
 * that map into the choice list. The feature is supported only if both the query and
 * UpdatePossibleValues succeed. FormatModeString and ParseModeString convert between the text form
 * and its parts, so strings read from the display, offered as choices and sent on a write share
 * one layout. SetValue validates, writes to the display, then caches.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Combined resolution and refresh rate feature for cloud setup.
    /// Returns combined resolution and refresh rate options supported by the display as a single list.
    /// </summary>
    public class ResolutionAndRefreshRateCloud : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public ResolutionAndRefreshRateCloud(IFeatureDevice device)
             : base(FeatureName.ResolutionAndRefreshRateCloud, FeatureNameDefines.GetFeatureLabel(FeatureName.ResolutionAndRefreshRateCloud))
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            Dictionary<int, List<string>> collection;
            // The && short-circuits: if the display query fails, the choice list is never built.
            IsSupported = _device.GetDisplayControls().GetSupportedResolutionFrequencyCollection(_device.GetDeviceId(), out collection) &&
                UpdatePossibleValues(BuildPossibleValues(collection));

            if (!IsSupported)
            {
                return;
            }
            object newValue;
            // The current mode is read only when the choice list was accepted.
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            string resolution; string frequency;
            // Both values must be read; if either call fails, the mode is unknown and value is
            // null.
            if (!_device.GetDisplayControls().GetResolution(_device.GetDeviceId(), out resolution) ||
                !_device.GetDisplayControls().GetFrequency(_device.GetDeviceId(), out frequency))
            {
                value = null;
                return false;
            }
            else
            {
                // For example, resolution "1920 x 1080" and frequency "60" give "1920 x 1080 60
                // hz".
                value = FormatModeString(resolution, frequency);
            }
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            string modeString = value as string;
            string resolution;
            int frequency;
            // A non-string or unparseable value is logged and rejected before any display call.
            if (modeString == null || !ParseModeString(modeString, out resolution, out frequency))
            {
                Log.Warning("ResolutionAndRefreshRateCloud: Failed to parse mode string {ModeString}", value);
                return false;
            }

            Log.Information("ResolutionAndRefreshRateCloud: Setting display mode to {ModeString}", modeString);
            // This call returns an ErrorCode rather than the VCPErrorCode used elsewhere; only
            // Success counts.
            return _device.GetDisplayControls().SetResolutionAndFrequency(_device.GetDeviceId(), resolution, frequency) == ErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // IsValidValue is checked before the display write, and the cache changes only after
            // that write succeeds.
            if (!IsValidValue(newValue))
            {
                return false;
            }
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }
            return SetValueLocal(newValue);
        }

        /// <summary>
        /// Builds a mode string from a resolution and frequency.
        /// Format: "{resolution} {frequency} hz" (e.g., "3840 x 2160 60 hz").
        /// </summary>
        public static string FormatModeString(string resolution, string frequency)
        {
            // Exactly one space separates the resolution from the rate, which ParseModeString
            // relies on when it splits at the last space.
            return $"{resolution} {frequency} hz";
        }

        /// <summary>
        /// Parses a mode string back into resolution and frequency.
        /// </summary>
        public static bool ParseModeString(string modeString, out string resolution, out int frequency)
        {
            resolution = null;
            frequency = 0;
            if (string.IsNullOrEmpty(modeString))
            {
                return false;
            }

            // The suffix test ignores case, so a string ending in " HZ" is accepted too.
            if (!modeString.EndsWith(" hz", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // For "3840 x 2160 60 hz": body becomes "3840 x 2160 60", the last space sits before
            // "60", so resolution is "3840 x 2160" and frequency is 60.
            string body = modeString.Substring(0, modeString.Length - " hz".Length).Trim();
            int lastSpace = body.LastIndexOf(' ');
            // A body with no space, such as "60" from "60 hz", cannot hold both parts and is
            // rejected.
            if (lastSpace < 0)
            {
                return false;
            }

            resolution = body.Substring(0, lastSpace).Trim();
            // A non-numeric last token makes this return false with resolution already filled and
            // frequency 0.
            return Int32.TryParse(body.Substring(lastSpace + 1).Trim(), out frequency);
        }

        private static List<string> BuildPossibleValues(Dictionary<int, List<string>> collection)
        {
            // Invert the collection into resolution -> frequencies
            Dictionary<string, List<int>> byResolution = new Dictionary<string, List<int>>();
            // Each refresh-rate key adds itself to the list of every resolution it names, so a
            // resolution available at several rates collects all of them.
            foreach (KeyValuePair<int, List<string>> entry in collection)
            {
                int hz = entry.Key;
                foreach (string resolution in entry.Value)
                {
                    if (!byResolution.ContainsKey(resolution))
                    {
                        byResolution[resolution] = new List<int>();
                    }
                    byResolution[resolution].Add(hz);
                }
            }

            // Sort resolutions descending (largest first) by width then height
            List<string> resolutions = byResolution.Keys.ToList();
            // Comparing b to a puts larger widths first, with height breaking ties. For example,
            // 3840 x 2160 precedes 2560 x 1440, and 1920 x 1200 precedes 1920 x 1080. Strings that
            // cannot be split compare as 0 x 0 and sort last.
            resolutions.Sort(delegate (string a, string b)
            {
                int aw, ah, bw, bh;
                SplitResolution(a, out aw, out ah);
                SplitResolution(b, out bw, out bh);
                int widthCompare = bw.CompareTo(aw);
                if (widthCompare == 0)
                {
                    return bh.CompareTo(ah);
                }
                return widthCompare;
            });

            List<string> possibleValues = new List<string>();
            foreach (string resolution in resolutions)
            {
                List<int> frequencies = byResolution[resolution];
                // Rates ascend within each resolution, so 1920 x 1080 at 60 and 144 yields "1920 x
                // 1080 60 hz" before "1920 x 1080 144 hz".
                frequencies.Sort();
                foreach (int hz in frequencies)
                {
                    possibleValues.Add(FormatModeString(resolution, hz.ToString()));
                }
            }

            return possibleValues;
        }

        private static void SplitResolution(string resolution, out int width, out int height)
        {
            width = 0;
            height = 0;
            // Splitting on either case of x, "3840 x 2160" gives " 3840 " and " 2160 ", which are
            // trimmed and parsed; a part that fails to parse leaves that dimension 0.
            string[] parts = resolution.Split('x', 'X');
            if (parts.Length >= 2)
            {
                Int32.TryParse(parts[0].Trim(), out width);
                Int32.TryParse(parts[1].Trim(), out height);
            }
        }
    }
}
