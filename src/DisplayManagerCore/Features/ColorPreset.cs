/*
 * Exposes the display's color preset as a feature whose choices are text labels. Initialize asks
 * the display for its supported preset sub-functions, drops those in the exclusion list, and turns
 * each one left into a label. It fills two maps: label to sub-function, and label prefix to
 * category. The labels become the possible values. The constructor must run Initialize before
 * reading the current preset, because reads only accept labels that are already mapped. Reads and
 * writes translate through the label map. GetVCPSubFunction and GetColorPresetCategory work from
 * the cached label, not from the display, and contrast features check them to decide whether they
 * are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using static DisplayManagerCore.Defines.ColorValues;
using DisplayManagerCore.Utils;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class ColorPreset : EnumFeatureDefinition
    {
        /// <summary>
        /// Used by every display query; Dispose sets it to null.
        /// </summary>
        private IFeatureDevice _device;
        /// <summary>
        /// Keys are the labels offered as possible values; this map is the lookup for both reading
        /// and writing the preset.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _presetMappings;
        /// <summary>
        /// Maps the text before the first ':' of a label to its category; only groups seen in
        /// Initialize are present.
        /// </summary>
        private readonly Dictionary<string, ColorPresetCategory> _colorPresetCategoryMappings;

        /// <summary>
        /// Sub-functions the display may report but that are never offered as presets; Initialize
        /// skips them.
        /// </summary>
        private readonly List<VCPSubFunction> _excludedPresets = new List<VCPSubFunction>
        {
            VCPSubFunction.DisplayPort1_0,
            VCPSubFunction.DisplayPort1_1,
            VCPSubFunction.One_FourthBlack,
            VCPSubFunction.One_FourthWhite,
            VCPSubFunction.One_FourthRed,
            VCPSubFunction.Red,
            VCPSubFunction.OneHalfRed,
            VCPSubFunction.Six_FourthRed,
            VCPSubFunction.One_FourthGreen,
            VCPSubFunction.Green,
            VCPSubFunction.OneHalfGreen,
            VCPSubFunction.Six_FourthGreen,
            VCPSubFunction.One_FourthBlue,
            VCPSubFunction.Blue,
            VCPSubFunction.OneHalfBlue,
            VCPSubFunction.Six_FourthBlue,
            VCPSubFunction.Text,
            VCPSubFunction.Text_Blue,
            VCPSubFunction.Text_Green,
            VCPSubFunction.Text_Red,
            VCPSubFunction.Picture_Blue,
            VCPSubFunction.Picture_Green,
            VCPSubFunction.Picture_Red,
            VCPSubFunction.BlackLevel_Blue,
            VCPSubFunction.BlackLevel_Green,
            VCPSubFunction.BlackLevel_Red,
            VCPSubFunction.Gain_Blue,
            VCPSubFunction.Gain_Green
        };

        public ColorPreset(IFeatureDevice device) : base(FeatureName.ColorPreset, FeatureNameDefines.GetFeatureLabel(FeatureName.ColorPreset))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            _presetMappings = new Dictionary<string, VCPSubFunction>();
            _colorPresetCategoryMappings = new Dictionary<string, ColorPresetCategory>();

            // Initialize has to fill _presetMappings first, because GetFeatureValueFromDisplay
            // returns false for any label not in that map.
            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out object value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            // If the query fails or returns nothing, Initialize returns early with both maps empty
            // and IsSupported left unchanged.
            if (!_device.GetDisplayControls().ColorPreset.GetSupportedColorPresetValues(_device.GetDeviceId(), out List<VCPSubFunction> supportedValues))
            {
                Log.Warning("Failed to get supported color preset values for device {DeviceId}", _device.GetDeviceId());
                return;
            }

            if (supportedValues == null || supportedValues.Count == 0)
            {
                Log.Warning("No supported color preset values found for device {DeviceId}", _device.GetDeviceId());
                return;
            }

            // Filter out excluded values and map to strings
            foreach (VCPSubFunction vcpValue in supportedValues)
            {
                if (!_excludedPresets.Contains(vcpValue))
                {
                    // Turns each kept sub-function into its display label, which becomes both the
                    // map key and the grouping source.
                    FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.ColorPreset, vcpValue, out string strValue);
                    IncludeValueIntoMappings(strValue, vcpValue);
                }
            }

            // The possible values are the distinct labels, so two sub-functions with one label
            // show up once.
            UpdatePossibleValues(_presetMappings.Keys.ToList());

            IsSupported = true;
        }

        private void IncludeValueIntoMappings(string strValue, VCPSubFunction vcpValue)
        {
            // When two sub-functions share a label, the first one reported keeps it and later ones
            // are dropped.
            if (!_presetMappings.ContainsKey(strValue))
                _presetMappings[strValue] = vcpValue;

            // A label such as "A:B" gives the group "A"; a label with no ':' gives the whole label
            // as its group.
            string group = strValue.Split(':').ElementAtOrDefault(0);
            if (!_colorPresetCategoryMappings.ContainsKey(group))
            {
                // The group text is matched against the enum descriptions; a group that matches
                // none is stored as Others.
                ColorPresetCategory category = EnumExtensions.GetEnumFromDescription(group, ColorPresetCategory.Others);
                _colorPresetCategoryMappings[group] = category;
            }
        }

        public override void Dispose()
        {
            _device = null;
            _presetMappings.Clear();
            _presetMappings = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // An empty string is the result when the display reports UnknownValue, which still
            // returns true; the constructor then caches an empty label.
            value = string.Empty;

            VCPSubFunction vcpValue;
            if (!_device.GetDisplayControls().ColorPreset.GetColorPresetValue(_device.GetDeviceId(), out vcpValue))
                return false;

            if (vcpValue == VCPSubFunction.UnknownValue)
                return true;

            if (!FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.ColorPreset, vcpValue, out string strValue))
                return false;

            // A preset that is active on the display but excluded or unmapped gives false, so the
            // cached value is left as it was.
            if (!_presetMappings.ContainsKey(strValue))
                return false;

            value = strValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
                return false;

            // Converts the validated label back to the sub-function that is sent to the display.
            if (!_presetMappings.TryGetValue(value as string, out VCPSubFunction vcpValue))
                return false;

            return _device.GetDisplayControls().ColorPreset.SetColorPresetValue(_device.GetDeviceId(), vcpValue);
        }

        public override bool SetValue(object newValue)
        {
            // Thanks to short-circuiting, the cached value changes only after the display accepts
            // the write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public VCPSubFunction GetVCPSubFunction()
        {
            // A missing or unmapped cached label yields UnknownValue instead of failing.
            string strValue = GetValueLocal() as string ?? string.Empty;

            if (!_presetMappings.TryGetValue(strValue, out VCPSubFunction vcpValue))
                return VCPSubFunction.UnknownValue;

            return vcpValue;
        }

        public ColorPresetCategory GetColorPresetCategory()
        {
            // Uses the same prefix rule as IncludeValueIntoMappings; an unknown or empty group
            // falls back to Others.
            string group = (GetValueLocal() as string ?? string.Empty).Split(':').ElementAtOrDefault(0);

            if (!_colorPresetCategoryMappings.TryGetValue(group, out ColorPresetCategory category))
                return ColorPresetCategory.Others;
            
            return category;
        }
    }
}
