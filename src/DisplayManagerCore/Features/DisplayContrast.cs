/*
 * Handles display contrast as an integer feature with bounds 0 and 100. Support is detected from
 * the display's supported feature list, and the constructor reads the current value into the
 * cache. Writes go to the display first and are cached only when they succeed. IsEnable is worked
 * out again on every access from the cached state of the DynamicContrast and ColorPreset features
 * on the same device, so it changes when those features change, with no event needed.
 */
using System;
using DisplayManagerCore.Defines;
using static DisplayManagerCore.Defines.ColorValues;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class DisplayContrast : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        public DisplayContrast(IFeatureDevice device) : base(FeatureName.Contrast, FeatureNameDefines.GetFeatureLabel(FeatureName.Contrast), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out object value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            // A null feature list leaves masterFeature null through ?., which keeps IsSupported
            // unchanged.
            VCPMasterFeature masterFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?
                .Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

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

            if (!_device.GetDisplayControls().GetContrast(_device.GetDeviceId(), out int intValue))
                return false;

            value = intValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only a boxed int within the valid range reaches the display; every other input
            // returns false.
            if (value is int intValue && IsValidValue(intValue))
                return _device.GetDisplayControls().SetContrast(_device.GetDeviceId(), intValue);

            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only after the display accepts the value.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        // Logic to disable the feature if any of the following conditions are met:
        // - DynamicContrast is enabled
        // - ColorPreset belongs to the Calibrated category
        public override bool IsEnable => !ShouldBeDisabled();

        private bool ShouldBeDisabled()
        {
            // These features are looked up on the same device; either may be missing, and a
            // missing one does not disable contrast.
            const FeatureName dynamicContrastFeature = FeatureName.DynamicContrast;
            const FeatureName colorPresetFeature = FeatureName.ColorPreset;

            // Check if DynamicContrast is enabled
            if (_device.GetFeatureDefinition(dynamicContrastFeature)?.GetValue() is bool dynamicContrastValue && dynamicContrastValue)
                return true;

            // If ColorPreset is missing or is not the ColorPreset type, the pattern fails and this
            // rule does not disable contrast.
            if (_device.GetFeatureDefinition(colorPresetFeature) is ColorPreset colorPreset && colorPreset.GetColorPresetCategory() == ColorPresetCategory.Calibrated)
                return true;

            return false;
        }
    }
}
