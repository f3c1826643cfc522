/*
 * Groups the custom red, green and blue settings into one compound feature whose values travel as
 * lists of name/value pairs keyed by each setting's label. The constructor builds the three
 * settings on the same device and counts the feature supported only when all three are. It then
 * checks whether the display's color preset list offers the custom RGB preset. That flag drives
 * visibility: without that preset the group is shown, and with it the group is shown only while
 * Color Preset is on custom RGB. Reads and writes are handed to each setting in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "CustomRGB" feature and all settings belonging to it. 
    /// </summary>
    public class CustomRGB : CompoundFeatureDefinition
    {

        private IFeatureDevice _device;
        /// <summary>
        /// True only when the display lists Color_Preset_Custom_RGB_C06A among its color presets;
        /// it stays false if that list comes back null.
        /// </summary>
        private bool _hasCustomRGB;

        public CustomRGB(IFeatureDevice device) : base(FeatureName.CustomRGB, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomRGB))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            CustomRed redSetting = new CustomRed(device);
            CustomGreen greenSetting = new CustomGreen(device);
            CustomBlue blueSetting = new CustomBlue(device);

            AddSetting(redSetting);
            AddSetting(greenSetting);
            AddSetting(blueSetting);

            // Call initialize to fetch the latest info from device.
            Initialize();

            // Starts true and is ANDed with each setting, so a single unsupported channel, such as
            // green, makes the whole feature unsupported.
            IsSupported = true;
            Settings.ForEach(
                (setting) =>
                {
                    IsSupported &= setting.IsSupported;
                }
                );

            _device.GetDisplayControls().ColorPreset.GetSupportedColorPresetValues(_device.GetDeviceId(), out List<VCPSubFunction> supportedPresets);

            if (supportedPresets == null)
            {
                return;
            }

            _hasCustomRGB = supportedPresets.Contains(VCPSubFunction.Color_Preset_Custom_RGB_C06A);
            IsVisible = !_hasCustomRGB;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        /// <summary>
        /// Set the feature value on cache (this.Value).
        /// </summary>
        /// <param name="newValue">A list of Display values.</param>
        /// <returns>Returns true, if the New Value is valid & settable to cache;</returns>
        public override bool SetValue(object newValue)
        {
            bool ret = true;

            if(!(newValue is List<DisplaySetting>))
            {
                return false;
            }

            ((List<DisplaySetting>)newValue).ForEach(
                (newSetting) =>
                {
                    // Entries are matched by setting Label against entry Name; a failing entry
                    // sets the result to false, but the remaining entries are still applied.
                    if (!Settings.Find(v => v.Label == newSetting.Name).SetValue(newSetting.Value))
                    {
                        ret = false;
                    }
                }
                );

            return ret;
        }

        public override object GetValue()
        {
            var values = new List<DisplaySetting>();
            // Built from the settings' cached values in the order they were added (red, green,
            // blue), with no display access and Type left unset.
            this.Settings.ForEach(
                (setting) =>
                {
                    values.Add(new DisplaySetting { Name = setting.Label, Value = setting.GetValue() });
                }
                );

            return values;
        }

        /// <summary>
        /// read the values of all settings of this feature from the display
        /// </summary>
        /// <param name="value">value read from display</param>
        /// <returns>return true, if reading has been successful</returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            List<DisplaySetting> return_Settings = new List<DisplaySetting>();

            foreach (FeatureDefinition thisSetting in Settings)
            {
                // The first setting that fails to read aborts the whole read: value becomes null
                // and any entries already read are discarded.
                if (thisSetting.GetFeatureValueFromDisplay(out object obj))
                {
                    return_Settings.Add(new DisplaySetting() { Name = thisSetting.Label, Type = thisSetting.Type.ToString(), Value = obj });
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = return_Settings;
            return true;

        }

        /// <summary>
        /// set this.Value on the monitor
        /// </summary>
        /// <returns></returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is List<DisplaySetting> displaySettings)
            {
                bool status = true;

                foreach (DisplaySetting setting in displaySettings)
                {
                    FeatureDefinition sub_feature = Settings.FirstOrDefault(s => s.Label == setting.Name);
                    // An entry whose name matches no setting is skipped without affecting the
                    // result; only a matched setting that fails to write turns the result false.
                    if (sub_feature != null)
                    {
                        if (!sub_feature.SetFeatureValueToDisplay(setting.Value))
                        {
                            status = false;
                        }
                    }
                }

                return status;
            }

            // Any value other than a list of DisplaySetting is rejected.
            return false;
        }

        public override bool IsVisible
        {
            get
            {
                return ShouldBeVisibled();
            }
        }

        private bool ShouldBeVisibled()
        {
            if (!_hasCustomRGB)
            {
                return true;
            }

            ColorPreset colorPreset = _device.GetFeatureDefinition(FeatureName.ColorPreset) as ColorPreset;

            // Example: on a display offering the custom RGB preset, the group is shown while Color
            // Preset reports Color_Preset_Custom_RGB_C06A and hidden under any other preset; it is
            // also shown when no ColorPreset feature is found.
            if (colorPreset == null || colorPreset.GetVCPSubFunction() == VCPSubFunction.Color_Preset_Custom_RGB_C06A)
            {
                return true;
            }

            return false;
        }
    }
}
