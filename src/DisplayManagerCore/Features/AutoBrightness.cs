/*
 * Exposes the display's ambient light sensor as an on/off feature. Support is decided in the
 * constructor by whether a light sensor is present, and the cached value is then seeded from the
 * display. Writes go to the display first and update the cached value only if the display accepts
 * them; reads return the cached value. The feature reports itself disabled while the device's HDR
 * feature holds the string that maps to HDR on.
 */
using System;
using System.Linq;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class AutoBrightness : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public AutoBrightness(IFeatureDevice device) : base(
            Defines.FeatureName.AutoBrightness, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.AutoBrightness),
            false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            // This replaces whatever support state Initialize set, so support depends only on
            // whether a light sensor is present.
            IsSupported = _device.GetDisplayControls().IsLightSensorPresent(_device.GetDeviceId());

            // Refresh value from device
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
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
            VCPSubFunction state = default(VCPSubFunction);
            if (!_device.GetDisplayControls().GetAmbientLightSensorStatus(_device.GetDeviceId(), ref state))
            {
                return false;
            }

            // An NA state counts as a successful read that carries no value, so the constructor
            // caches null.
            if (state == VCPSubFunction.NA)
            {
                return true;
            }

            if (!Defines.FeatureValuesDefines.GetVCPSubFunctionBool(
                (Defines.FeatureName)Name, state, out bool resultValue))
            {
                return false;
            }
            value = resultValue;
            return true;
        }
        
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // A value that passes IsValidValue but is not a bool is sent as false.
            bool boolValue = value is bool b && b;

            var valueEnum = Defines.FeatureValuesDefines.GetVCPSubFunction(
                (Defines.FeatureName)Name, boolValue);
            if (valueEnum == VCPSubFunction.invalid)
            {
                return false;
            }

            return _device.GetDisplayControls().SetAmbientLightSensorStatus(
                _device.GetDeviceId(), valueEnum);
        }
        public override bool SetValue(object newValue)
        {
            // Because of the short-circuit, the cached value changes only after the display write
            // succeeds, which keeps the cache in step with the display.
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
            // The HDR feature is looked up on each call. If there is no HDR feature, or its value
            // is not a string, this feature stays enabled.
            var hdrValue = _device.GetFeatureDefinition(Defines.FeatureName.HDR)?.GetValue() as string;
            return hdrValue != null && Defines.FeatureValuesDefines.GetVCPSubFunction(
                Defines.FeatureName.HDR, hdrValue) == VCPSubFunction.HdrOn;
        }
    }
}
