/*
 * Exposes an administrative switch that disables the display's webcam as a boolean feature.
 * Support comes from the IT admin handler's webcam support check. When supported, the constructor
 * reads the current state and caches it. A write first pushes the same flag to the device's
 * DisableDisplayCamera feature, if that feature exists and is supported, and then sets the admin
 * webcam status. SetValue accepts a bool or a parseable string and caches the flag only after the
 * admin write succeeds.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;
using System;

namespace DisplayManagerCore.Features
{
    public class ITAdminDisableDisplayCamera : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public ITAdminDisableDisplayCamera(IFeatureDevice device)
             : base(FeatureName.ITAdminDisableDisplayCamera, FeatureNameDefines.GetFeatureLabel(FeatureName.ITAdminDisableDisplayCamera), false)
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            Initialize();
            if (IsSupported == false)
            {
                return;
            }
            object newValue;
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
            }
        }

        public override void Initialize()
        {
            IsSupported = _device.GetDisplayControls().ITAdminHandler.GetWebcamSupportStatus(_device.GetDeviceId());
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
            VCPSubFunction vcpSubFunction = new VCPSubFunction();
            VCPErrorCode status = _device.GetDisplayControls().ITAdminHandler.GetITAdminWebCamStatus(_device.GetDeviceId(), ref vcpSubFunction);

            switch (status)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.ReadOnly:
                    // Success and ReadOnly both give a reading; only the DisableDisplayCamera
                    // sub-function reads as true.
                    value = (vcpSubFunction == VCPSubFunction.DisableDisplayCamera);
                    return true;
                default:
                    break;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value)) return false;

            // convert to enum and set
            bool flag = false;
            // A value that passes validation but is not a bool is treated as false.
            if (value is Boolean)
            {
                flag = (bool)value;
            }

            VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, flag);
            // Fail stops the write before either the companion feature or the admin status is
            // touched.
            if (vcpSubFunction == VCPSubFunction.Fail)
            {
                return false;
            }

            // The companion feature is looked up through the device on each write; a missing
            // entry, or one of another type, yields null and the step is skipped.
            DisableDisplayCamera disableDisplayCamera = _device.GetFeatureDefinition(FeatureName.DisableDisplayCamera) as DisableDisplayCamera;
            if (disableDisplayCamera != null && disableDisplayCamera.IsSupported)
            {
                // The outcome of this companion write is only logged; the method's result depends
                // solely on the admin webcam write below.
                if (disableDisplayCamera.SetValue(flag))
                {
                    Log.Information($"Inside {Label}: Feature {disableDisplayCamera.Label} set to value {flag}.");
                }
                else
                {
                    Log.Error("Inside " + Label + ": Failed to set value for feature " + disableDisplayCamera.Label + ".");
                }
            }
            // Only a Success code counts, so the result reflects the admin webcam status alone.
            return _device.GetDisplayControls().ITAdminHandler.SetITAdminWebCamStatus(_device.GetDeviceId(), vcpSubFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            bool flag;
            if (newValue is Boolean)
            {
                flag = (bool)newValue;
            }
            else if (!Boolean.TryParse(newValue as string, out flag))
            {
                return false;
            }
            // The cache takes the parsed bool only after the admin write succeeds.
            return SetFeatureValueToDisplay(flag) && SetValueLocal(flag);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
