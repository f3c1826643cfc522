/*
 * Reads and writes the display's red video gain through the ColorPreset interface as an integer
 * feature, with 0 and 255 passed to the base as its bounds. The constructor confirms support from
 * the supported-feature list, then caches the current gain. Writes go to the display first and
 * update the cache only on success, while GetValue reads the cache alone.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DisplayManagerCore.Features
{
    public class CustomRed : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        public CustomRed(IFeatureDevice device) :
            base(FeatureName.CustomRed, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomRed), 0, 255)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            
            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            var supportedFeatures = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            var customRedFeature = supportedFeatures?.Find(s =>
                s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            if (customRedFeature == null)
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

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            // The gain is read by the fixed RedVideoGain function; on failure value is left null.
            if (!_device.GetDisplayControls().ColorPreset.GetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.RedVideoGain, out var val))
            {                
                return false;
            }

            value = val;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The type test accepts only a boxed int, so "64" as a string or a long value is
            // refused and nothing is written.
            if (!(value is int intValue) || !IsValidValue(value))
            {
                return false;
            }

            return _device.GetDisplayControls().ColorPreset.SetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.RedVideoGain, intValue);
        }

        public override bool SetValue(object newValue)
        {
            // The input is not converted; a refused or failed display write short-circuits the &&
            // and the cache is untouched.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
