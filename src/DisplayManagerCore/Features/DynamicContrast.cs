/*
 * Handles dynamic contrast as a boolean feature that is stored on the display as an on/off
 * sub-function. Support is detected from the supported feature list, and the constructor caches
 * the current state. Reads and writes convert between bool and sub-function through
 * FeatureValuesDefines. IsEnable is worked out on each access from the cached values of other
 * features: HDR set to ON, auto brightness on, certain color preset sub-functions, or a Calibrated
 * preset category each disable it.
 */
using System;
using DisplayManagerCore.Defines;
using static DisplayManagerCore.Defines.ColorValues;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class DynamicContrast : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// false is the default boolean value given to the base.
        /// </summary>
        public DynamicContrast(IFeatureDevice device) : base(FeatureName.DynamicContrast, FeatureNameDefines.GetFeatureLabel(FeatureName.DynamicContrast), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            VCPMasterFeature masterFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.
                Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            if (masterFeature == null)
                return;

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            if (!_device.GetDisplayControls().GetDynamicContrast(_device.GetDeviceId(), out VCPSubFunction vcpValue))
                return false;

            // UnknownValue counts as a successful read but leaves value null, so the constructor
            // caches null.
            if (vcpValue == VCPSubFunction.UnknownValue)
                return true;

            FeatureName featureName = (FeatureName)Name;
            if (!FeatureValuesDefines.GetVCPSubFunctionBool(featureName, vcpValue, out bool boolValue))
                return false;
            
            value = boolValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
                return false;

            // Only a boxed true gives true; any other validated value is sent as off.
            bool boolValue = value is true;
            var vcpValue = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, boolValue);
            // Returns false when no sub-function is defined for this feature and state, without
            // sending anything.
            if (vcpValue == VCPSubFunction.UnknownValue)
                return false;

            return _device.GetDisplayControls().SetDynamicContrast(_device.GetDeviceId(), vcpValue);
        }

        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool IsEnable => !ShouldBeDisabled();

        private bool ShouldBeDisabled()
        {
            // Color preset sub-functions under which dynamic contrast cannot be changed.
            bool ShouldDisableDynamicContrast(VCPSubFunction value)
            {
                switch (value)
                {
                    case VCPSubFunction.Driver:
                    case VCPSubFunction.Movie:
                    case VCPSubFunction.DistanceLearning:
                    case VCPSubFunction.BlackenItSDRViaHDMI2p1_and_DP_HBR3:
                        return true;
                }

                return false;
            }

            // Check if HDR is enabled
            if (_device.GetFeatureDefinition(FeatureName.HDR)?.GetValue() is string hdrValue)
            {
                // The cached HDR label is turned back into a sub-function; only ON disables the
                // feature, and any other label falls through.
                var subFunc = FeatureValuesDefines.GetVCPSubFunction(FeatureName.HDR, hdrValue);
                if (subFunc == VCPSubFunction.ON)  // HDR
                    return true;
            }

            // Check if AutoBright is enabled
            if (_device.GetFeatureDefinition(FeatureName.AutoBrightness)?.GetValue() is true)
                return true;

            // Check if ColorPreset Value is not editable
            if (_device.GetFeatureDefinition(FeatureName.ColorPreset) is ColorPreset colorPreset)
            {
                // An unmapped or empty preset gives UnknownValue, which is not in the list, so
                // this check does not disable the feature.
                if (ShouldDisableDynamicContrast(colorPreset.GetVCPSubFunction()))
                    return true;

                if (colorPreset.GetColorPresetCategory() == ColorPresetCategory.Calibrated)
                    return true;
            }
            
            // If none of the other features are present, dynamic contrast stays enabled.
            return false;
        }
    }
}
