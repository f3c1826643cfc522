/*
 * Reads and writes the display's green video gain through the ColorPreset interface as an integer
 * feature, with 0 and 255 handed to the base as its bounds. The constructor checks the
 * supported-feature list, then reads the gain and caches it. SetValue sends to the display before
 * caching, and GetValue never touches the display.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DisplayManagerCore.Features
{
    public class CustomGreen : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        public CustomGreen(IFeatureDevice device) :
            base(FeatureName.CustomGreen, FeatureNameDefines.GetFeatureLabel(FeatureName.CustomGreen), 0, 255)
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
            var customGreenFeature = supportedFeatures?.Find(s =>
                s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            if (customGreenFeature == null)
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

            // The gain is read by the fixed GreenVideoGain function; a failed read returns false
            // with value still null.
            if (!_device.GetDisplayControls().ColorPreset.GetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.GreenVideoGain, out var val))
            {                
                return false;
            }

            value = val;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The value must be a boxed int as well as valid, so "200" as a string or a long value
            // is refused without contacting the display.
            if (!(value is int intValue) || !IsValidValue(value))
            {
                return false;
            }

            return _device.GetDisplayControls().ColorPreset.SetRGBGainValue(_device.GetDeviceId(), VCPMasterFunction.GreenVideoGain, intValue);
        }

        public override bool SetValue(object newValue)
        {
            // No conversion happens here, so a non-int fails in SetFeatureValueToDisplay and &&
            // keeps the cache as it was.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
