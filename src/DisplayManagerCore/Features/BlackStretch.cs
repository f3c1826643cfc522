/*
 * Exposes a monitor's black stretch setting as a set of named choices. The constructor runs
 * Initialize, which builds the allowed descriptions from the sub-functions the display reports for
 * this feature. Only when that marks the feature supported does the constructor read the current
 * setting from the display into the local cache. Writes go to the display first and reach the
 * cache only after the display accepts them, while reads come from the cache alone. Whether the
 * setting may be changed depends on the HDR and Color Preset features of the same device.
 */
using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using Newtonsoft.Json.Linq;
using Serilog;
using Enumerations = HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "Black Stretch" feature. 
    /// </summary>
    public class BlackStretch : EnumFeatureDefinition
    {
        /// <summary>
        /// Supplies the display controls, the device id and sibling features; Dispose sets it to
        /// null.
        /// </summary>
        private IFeatureDevice _device;

        public BlackStretch(IFeatureDevice device) : base(FeatureName.BlackStretch, FeatureNameDefines.GetFeatureLabel(FeatureName.BlackStretch))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Call initialize to fetch the latest info from device.
            Initialize();
            if (IsSupported)
            {
                // A failed read leaves the cached value unset instead of failing construction; a
                // display that reports TYPE_INVALID caches an empty string.
                if (GetFeatureValueFromDisplay(out object value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            // This method can be improved to parse DisplayControls object to be processed/validated here and communicate it to the corresponding IsSupported and IsEnable, instead of having it all 
            // in one single method in DisplayDevice class.
            var displayControlFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            var subFunctionArray = displayControlFeature?.SubFeatures;

            // If there is no matching feature, or the feature has no sub-functions, IsSupported is
            // not set and the possible values stay untouched.
            if (subFunctionArray is null || subFunctionArray.Count is 0)
            {
                return;
            }

            var descriptionList = new List<string>();

            foreach (var vcpSubFunction in subFunctionArray)
            {
                // Sub-functions with no description mapping are dropped, so the choice list can be
                // shorter than what the display reports.
                if (FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.BlackStretch, vcpSubFunction, out string description))
                {
                    descriptionList.Add(description);
                }
            }

            // If the possible values cannot be updated, the feature is not marked supported.
            if (!UpdatePossibleValues(descriptionList))
            {
                return;
            }

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        /// <summary>
        /// Override for get this.Value from monitor
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Starts as an empty string so that every return path leaves value assigned; the
            // TYPE_INVALID branch returns success with this empty value.
            value = String.Empty;

            // Get the raw VCP value of the black stretch from monitor. 
            if (!_device.GetDisplayControls().GetBlackStretch(_device.GetDeviceId(), out Enumerations.VCPSubFunction subFunction))
            {
                return false;
            }

            if (subFunction == Enumerations.VCPSubFunction.TYPE_INVALID)
            {
                return true;
            }

            // A sub-function with no description counts as a failed read, unlike TYPE_INVALID.
            if (!FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.BlackStretch, subFunction, out string description))
            {
                return false;
            }
            value = description;
            return true;
        }

        /// <summary>
         /// Override for set this.Value to the monitor
         /// </summary>
         /// <returns></returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            var stringValue = value as string ?? String.Empty;

            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction(FeatureName.BlackStretch, stringValue);

            if (vcpSubFunction == Enumerations.VCPSubFunction.INVALID)
            {
                return false;
            }

            return _device.GetDisplayControls().SetBlackStretch(_device.GetDeviceId(), vcpSubFunction);
        }

        public override bool SetValue(object newValue)
        {
            // The && short-circuits, so the cache changes only after the display accepts the
            // value; a rejected write leaves the cached value as it was.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool IsEnable
        {
            get
            {
                return !ShouldBeDisabled();
            }
        }

        private bool ShouldBeDisabled()
        {
            // Example: if the HDR feature's cached value maps to HDR_On_1001, black stretch is
            // disabled whatever the color preset is; a missing HDR feature or a non-string value
            // skips this check.
            var hdrSettingString = _device.GetFeatureDefinition(FeatureName.HDR)?.GetValue() as string;
            if (hdrSettingString != null &&
                FeatureValuesDefines.GetVCPSubFunction(FeatureName.HDR, hdrSettingString) == Enumerations.VCPSubFunction.HDR_On_1001)
            {
                return true;
            }

            var colorPresetSetting = _device.GetFeatureDefinition(FeatureName.ColorPreset) as ColorPreset;
            // A missing Color Preset feature gives null here, which is not Calibrated, so it does
            // not disable the setting.
            if (colorPresetSetting?.GetColorPresetCategory() == ColorValues.ColorPresetCategory.Calibrated)
            {
                return true;
            }

            return false;
        }

    }
}
