/*
 * Exposes the system master volume as an integer feature through the display controls'
 * AudioHandler, with 0 and 100 passed to the base as its bounds. The constructor sets IsSupported
 * from GetFeatureValueFromDisplay, which always returns true, so support depends only on the read
 * completing. SetValue accepts an int or a numeric string, writes it to the audio handler and then
 * caches it. GetValue returns the cache.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class SystemVolume : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        public SystemVolume(IFeatureDevice device) :
            base(FeatureName.SystemVolume, FeatureNameDefines.GetFeatureLabel(FeatureName.SystemVolume), 0, 100)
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
            // The value is cast to int so the cache holds the same type that
            // SetFeatureValueToDisplay's type test requires.
            value = (int)_device.GetDisplayControls().AudioHandler.GetMasterVolume();
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {

            // Both the int type test and IsValidValue must pass; the outcome of SetMasterVolume is
            // not checked once the call returns.
            if (value is int && IsValidValue(value))
            {
                var v = (int)value;
                _device.GetDisplayControls().AudioHandler.SetMasterVolume(v);
                return true;
            }

            return false;
        }

        public override bool SetValue(object newValue)
        {
            int val;
            if (newValue is int)
            {
                val = (int)newValue;
            }
            else if (!int.TryParse(newValue as string, out val))
            {
                return false;
            }

            // The display is written first and the cache second; the && keeps the cache unchanged
            // if the write is refused.
            return SetFeatureValueToDisplay(val) && SetValueLocal(val);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
