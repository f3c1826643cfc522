/*
 * Exposes an administrative switch that disables the display's speakers as a boolean feature.
 * Support comes from the IT admin handler reporting the speaker control as present. When
 * supported, the constructor reads the current state and caches it. Writing a flag first sets the
 * display's system mute to match, when a speaker is present, and only then sets the admin speaker
 * status. SetValue accepts a bool or a string that parses as one, and caches the flag only after
 * the display writes succeed.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class DisableDisplaySpeaker : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisableDisplaySpeaker(IFeatureDevice device)
             : base(FeatureName.DisableDisplaySpeaker, FeatureNameDefines.GetFeatureLabel(FeatureName.DisableDisplaySpeaker), false)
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
            IsSupported = _device.GetDisplayControls().ITAdminHandler.IsITAdminSpeakerPresent(_device.GetDeviceId());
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
            VCPErrorCode status = _device.GetDisplayControls().ITAdminHandler.GetITAdminSpeakerStatus(_device.GetDeviceId(), ref vcpSubFunction);

            switch (status)
            {

                case VCPErrorCode.Success:
                case VCPErrorCode.ReadOnly:
                    // Both Success and ReadOnly carry a usable reading; true means the display
                    // reports the DisableDisplaySpeakers sub-function, and any other sub-function
                    // reads as false.
                    value = (vcpSubFunction == VCPSubFunction.DisableDisplaySpeakers);
                    return true;
                default:
                    break;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // A value that passes validation but is not a bool is treated as false here.
            bool flag = false;
            if (value is Boolean)
            {
                flag = (bool)value;
            }

            // The flag maps to the admin speaker sub-function; Fail stops before anything is sent
            // to the display.
            VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, flag);
            if (vcpSubFunction == VCPSubFunction.Fail)
            {
                return false;
            }

            // Set the display's 'System Mute' to match the requested state
            // before setting the 'Disable Display Speaker' value.
            if (_device.GetDisplayControls().IsSpeakerPresent(_device.GetDeviceId()) &&
                    !_device.GetDisplayControls().SetSpeakerMute(_device.GetDeviceId(), FeatureValuesDefines.GetVCPSubFunction(FeatureName.SystemMute, flag)))
            {
                // When a speaker is present and muting fails, this returns before the admin status
                // write; with no speaker present, the mute step is skipped and only the admin
                // status is written.
                Log.Error("Inside " + Label + ": Failed to set the speaker mute status for display: " + _device.GetDeviceId() + ".");
                return false;
            }

            return _device.GetDisplayControls().ITAdminHandler.SetITAdminSpeakerStatus(_device.GetDeviceId(), vcpSubFunction) == VCPErrorCode.Success;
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
            // The parsed bool, not the original string, is what reaches the display and the cache.
            return SetFeatureValueToDisplay(flag) && SetValueLocal(flag);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
