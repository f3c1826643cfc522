using System;
using DisplayManagerCore.Defines;
using Serilog;
using Enumerations = HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "Disable_Display_Camera" feature. 
    /// </summary>
    public class DisableDisplayCamera : BoolFeatureDefinition
    {

        private IFeatureDevice _device;

        public DisableDisplayCamera(IFeatureDevice device) : base(FeatureName.DisableDisplayCamera, FeatureNameDefines.GetFeatureLabel(FeatureName.DisableDisplayCamera), false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Call initialize to fetch the latest info from device.
            Initialize();
            if (IsSupported)
            {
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

            // Supported as soon as the master feature is listed; sub-features are not checked.
            if (displayControlFeature is null)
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
            value = null;

            var previousVCPErrorCode = _device.GetDisplayControls().GetWebCamStatus(_device.GetDeviceId(), out var status);

            // DDC_DISABLED_CAMERA_ERROR still counts as a successful read. The value is true only
            // for Disabled_Legacy_and_External; every other status reads as false.
            if (previousVCPErrorCode == Enumerations.VCPErrorCode.DDC_NO_ERROR || previousVCPErrorCode == Enumerations.VCPErrorCode.DDC_DISABLED_CAMERA_ERROR)
            {
                value = status == Enumerations.WebCamStatus.Disabled_Legacy_and_External;
                return true;
            }

            return false;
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

            // A non-bool value that passes validation maps to false.
            var isboolean = value is bool;
            var target = isboolean && (bool)value;

            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction(FeatureName.DisableDisplayCamera, target);

            if (vcpSubFunction == Enumerations.VCPSubFunction.INVALID)
            {
                return false;
            }

            // Writes succeed only on DDC_NO_ERROR, unlike reads, which also accept the
            // disabled-camera error code.
            return _device.GetDisplayControls().SetWebCamStatus(_device.GetDeviceId(), vcpSubFunction) == Enumerations.VCPErrorCode.DDC_NO_ERROR;
        }

        public override bool SetValue(object newValue)
        {
            // The cache changes only after the display write succeeds.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
