/*
 * Reports the display's backlight hour counter as a read-only string feature. The constructor
 * marks the feature read-only and probes the display once in Initialize to decide support. If
 * supported, it reads the count again and caches it as a decimal string. Writes to the display are
 * always refused; SetValue only changes the cached string, and GetValue returns that cache.
 */
using DisplayManagerCore.Defines;
using Serilog;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Shows how many hours the Backlight has been on. This is readonly.
    /// </summary>
    public class BacklightHours : StringFeatureDefinition
    {
        private IFeatureDevice _device;

        public BacklightHours(IFeatureDevice device)
             : base(FeatureName.BacklightHours, FeatureNameDefines.GetFeatureLabel(FeatureName.BacklightHours))
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            this.IsReadOnly = true;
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
            // Support is decided by whether the hour query succeeds; the hour count returned here
            // is discarded and read again in GetFeatureValueFromDisplay.
            IsSupported = _device.GetDisplayControls().GetBackLightHours(_device.GetDeviceId(), out int hours);
        }

        public override void Dispose()
        {
            this._device = null;
            this.IsSupported = false;
            base.Dispose();
        }

        public override bool IsValidValue(object newValue)
        {
            bool valid = false;
            string val = newValue as string;
            if (val != null)
            {
                // Accepts only non-empty strings; a non-string value such as an int fails the
                // as-cast and is invalid, so the hours must be passed as text.
                valid = !string.IsNullOrEmpty(val);
            }
            return valid;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;

            //call dll here
            if (_device.GetDisplayControls().GetBackLightHours(_device.GetDeviceId(), out int hours))
            {
                // For example, a count of 1520 is cached as "1520".
                value = hours.ToString();
            }
            else
            {
                return false;
            }

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // The counter cannot be written, so every display write reports failure.
            return false;
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
