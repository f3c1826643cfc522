/*
 * Exposes the system master-volume mute as a bool feature through the display controls'
 * AudioHandler. There is no supported-feature check. The constructor runs Initialize and then sets
 * IsSupported from GetFeatureValueFromDisplay, which always returns true, so the feature is marked
 * supported whenever the mute state can be read without an exception. SetValue accepts a bool or a
 * string that bool.TryParse understands, writes the mute state and then caches it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class SystemMute : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public SystemMute(IFeatureDevice device) :
            base(FeatureName.SystemMute, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemMute))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            IsSupported = GetFeatureValueFromDisplay(out object value);
            if (IsSupported)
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
            value = _device.GetDisplayControls().AudioHandler.GetMasterVolumeMute();
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false; 
            }

            // A value that passes IsValidValue but is not a bool maps to false, which means
            // unmute.
            var mute = value is bool && (bool)value;
            _device.GetDisplayControls().AudioHandler.SetMasterVolumeMute(mute);
            // The outcome of SetMasterVolumeMute is not examined; returning true lets SetValue
            // cache the new state.
            return true;
        }

        public override bool SetValue(object newValue)
        {
            bool b;
            if (newValue is bool)
            {
                b = (bool)newValue;
            }
            else if (!bool.TryParse(newValue as string, out b))
            {
                return false;
            }

            // A string such as "False" parses to false, while null or "off" fail TryParse before
            // anything is written.
            return SetFeatureValueToDisplay(b) && SetValueLocal(b);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
