using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Compound feature for resolution and refresh rate
    /// </summary>
    public class ResolutionAndRefreshRate : CompoundFeatureDefinition
    {
        /// <summary>
        /// Maps each resolution string to its refresh rates as strings, highest rate first. It
        /// stays null when the device reports no collection.
        /// </summary>
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;
        private IFeatureDevice _device;

        public ResolutionAndRefreshRate(IFeatureDevice device)
            : base(FeatureName.ResolutionAndRefreshRate, FeatureNameDefines.GetFeatureLabel(FeatureName.ResolutionAndRefreshRate))
        {
            _device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");

            // Support starts from the device's own report. When it is false the constructor
            // returns before any sub-feature is added, so Settings stays empty.
            IsSupported = _device.GetDisplayControls().GetSupportedResolutionFrequencyCollection(_device.GetDeviceId(), out Dictionary<int, List<string>> supportedResolutionFrequencyCollection);

            if(!IsSupported)
            {
                return;
            }

            // Invert the resolution -> frequency dictionary to create frequency -> resolution
            _possibleRefreshRatesAndResolutions = InvertResolutionFrequencyDictionary(supportedResolutionFrequencyCollection);

            // Pass the device to create sub-features
            RefreshRate refreshRate = new RefreshRate(device);
            // The resolution sub-feature gets the refresh-rate sub-feature's Update method and the
            // same resolution-to-rates map.
            DisplayResolution displayResolution = new DisplayResolution(device, refreshRate.Update, _possibleRefreshRatesAndResolutions);

            AddSetting(refreshRate);
            AddSetting(displayResolution);

            // The feature is only supported if all its sub-features are supported
            foreach (FeatureDefinition feature in Settings)
            {
                // One unsupported sub-feature makes the whole compound unsupported.
                IsSupported &= feature.IsSupported;
            }
        }

        /// <summary>
        /// Dispose leaves the feature reporting unsupported and uninitialized before base disposal
        /// runs.
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            IsInitialized = false;
            base.Dispose();
        }

        public override bool SetValue(object newValue)
        {
            // The display is written first, so the sub-features keep their old values if the
            // device rejects the change.
            if(!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            bool ret = true;
            // Update the respective feature's value for all sub-features
            ((List<DisplaySetting>)newValue).ForEach((newSetting) =>
            {
                // Every entry's Name must equal the Label of a sub-feature, since Find returns
                // null for a missing one. A failing entry makes the result false, but the
                // remaining entries are still applied.
                if (!Settings.Find(v => v.Label == newSetting.Name).SetValue(newSetting.Value))
                {
                    ret = false;
                }
            });
            return ret;
        }

        public override object GetValue()
        {
            List<DisplaySetting> compoundSettings = new List<DisplaySetting>();

            Settings.ForEach((setting) =>
            {
                compoundSettings.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString(), Value = setting.GetValue() });
            });

            return compoundSettings;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            List<DisplaySetting> compoundSettings = new List<DisplaySetting>();
            foreach (FeatureDefinition setting in Settings)
            {
                // The first sub-feature that cannot be read aborts the whole read with a null
                // value, so a partial list is never returned.
                if (setting.GetFeatureValueFromDisplay(out object val))
                {
                    compoundSettings.Add(new DisplaySetting() { Name = setting.Label, Type = setting.Type.ToString(), Value = val });
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = compoundSettings;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if(!IsValidValue(value))
            {
                Log.Warning("Invalid value passed to SetFeatureValueToDisplay for ResolutionAndRefreshRate");
                return false;
            }

            // Extract the resolution and refresh rate from the value. 
            // If it is not exsitent in the value, use the current value from the settings
            object resolution = (value as List<DisplaySetting>).FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))?.Value;

            // An entry that is missing from the request, or whose value is null, keeps the
            // resolution the sub-feature currently holds.
            if (resolution == null)
            {
                resolution = Settings.Find(setting => (FeatureName)setting.Name == FeatureName.Resolution).GetValue();
            }

            object refreshRate = (value as List<DisplaySetting>).FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))?.Value;

            if (refreshRate == null)
            {
                refreshRate = Settings.Find(setting => (FeatureName)setting.Name == FeatureName.RefreshRate).GetValue();
            }

            // The resolution must be a key of the map, otherwise the lookup throws. A rate the
            // resolution does not offer is replaced by its highest rate. The request entry is
            // rewritten so SetValue stores the rate actually sent. Example: 1280x720 offering 60
            // and 50, with 144 requested, sends 60.
            if (!_possibleRefreshRatesAndResolutions[resolution as string].Contains(refreshRate as string))
            {
                refreshRate = _possibleRefreshRatesAndResolutions[resolution as string].FirstOrDefault();
                DisplaySetting requestedRefreshRate = (value as List<DisplaySetting>).FirstOrDefault(s => s.Name == FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate));
                if (requestedRefreshRate != null)
                {
                    requestedRefreshRate.Value = refreshRate;
                }
            }

            // Rates are held as strings, and a non-numeric one stops the call before the device is
            // touched.
            if (!int.TryParse(refreshRate as string, out int newFrequency))
            {
                Log.Warning("Failed to parse refresh rate {RefreshRate} to int", refreshRate);
                return false;
            }

            Log.Information("Setting resolution to {Resolution} and refresh rate to {RefreshRate}", resolution, refreshRate);

            // Only ERROR_SUCCESS counts as success; any other code returns false.
            return _device.GetDisplayControls().SetResolutionAndFrequency(_device.GetDeviceId(), (string)resolution, newFrequency) == ErrorCode.ERROR_SUCCESS;
        }


        /// <summary>
        /// Builds the resolution-to-rates map from the device's rate-to-resolutions map. Example:
        /// {60: ["1920x1080", "1280x720"], 144: ["1920x1080"]} gives {"1920x1080": ["144", "60"],
        /// "1280x720": ["60"]}. A resolution listed twice under one rate gets that rate twice.
        /// </summary>
        public static Dictionary<string, List<string>> InvertResolutionFrequencyDictionary(Dictionary<int, List<string>> input)
        {
            // Initialize a dictionary to hold the inverted structure.
            Dictionary<string, List<string>> invertedDictionary = new Dictionary<string, List<string>>();

            // Iterate over each entry in the input dictionary.
            foreach (var entry in input)
            {
                // The key in the original dictionary (an integer) to be used as part of the new structure.
                int frequency = entry.Key;

                // Iterate over each item in the value list (list of strings).
                foreach (string resolution in entry.Value)
                {
                    // If the inverted dictionary does not already contain the resolution as a key,
                    // add it with a new list as its value.
                    if (!invertedDictionary.ContainsKey(resolution))
                    {
                        invertedDictionary[resolution] = new List<string>();
                    }

                    // Add the current integer key as a string to the list of values for this resolution key.
                    invertedDictionary[resolution].Add(frequency.ToString());
                }
            }

            // Prepare for sorting by creating a list of keys first. This avoids modifying the collection during enumeration.
            var keys = invertedDictionary.Keys.ToList();
            foreach (var key in keys)
            {
                // Sorting parses the numbers, so "144" comes before "60", where a string sort
                // would put "60" first. Every rate string comes from an int, so int.Parse cannot
                // fail here.
                invertedDictionary[key] = invertedDictionary[key].OrderByDescending(r => int.Parse(r)).ToList();
            }

            // Sorting the dictionary by the resolution (key) using custom parsing.
            var sortedDictionary = invertedDictionary
                .OrderByDescending(kvp =>
                {
                    // Split the key on both 'x' and 'X' and parse the resulting strings to integers to sort numerically.
                    string[] parts = kvp.Key.Split(new[] { 'x', 'X' });
                    // Keys must have the form width, 'x' or 'X', height, and any other form
                    // throws. Order is by width, then height, both descending: 2560x1440,
                    // 1920x1200, 1920x1080.
                    int width = int.Parse(parts[0]);
                    int height = int.Parse(parts[1]);

                    // Return a tuple of the width and height for sorting purposes.
                    return (width, height);
                })
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Clear the original dictionary to release memory.
            invertedDictionary.Clear();

            // Return the new, sorted, and inverted dictionary.
            return sortedDictionary;
        }
    }
}
