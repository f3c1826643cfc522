/*
 * Reports the display's current refresh rate as a label feature that is never written to the
 * display. Support depends only on whether the first read succeeds. Update replaces the list of
 * possible values, such as the lists DisplayResolution raises for a resolution, then re-reads the
 * display and caches the rate through SetValue, which checks it against the new list.
 */
using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class RefreshRate : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public RefreshRate(IFeatureDevice device) : 
            base(FeatureName.RefreshRate, FeatureNameDefines.GetFeatureLabel(FeatureName.RefreshRate))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            
            // The first value is cached with SetValueLocal, which skips the IsValidValue check
            // that SetValue performs.
            IsSupported = GetFeatureValueFromDisplay(out object enumValue);
            if (!IsSupported)
                return;

            SetValueLocal(enumValue);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if (!_device.GetDisplayControls().GetFrequency(_device.GetDeviceId(), out string strValue))
            {
                value = null;
                return false;
            }
                
            value = strValue;

            return true;
        }

        /// <summary>
        /// Always false, so writes from outside never reach the display.
        /// </summary>
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Do not allow sending values to display
            return false;
        }

        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue))
                return false;

            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public void Update(List<string> possibleValues)
        {
            // The list must be replaced before the re-read so that IsValidValue checks the current
            // rate against the new choices.
            UpdatePossibleValues(possibleValues);
            // If the re-read fails or the rate is rejected, the cached rate is left as it was.
            if (GetFeatureValueFromDisplay(out object strValue))
                SetValue(strValue);
        }
    }
}
