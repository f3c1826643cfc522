/*
 * Exposes whether the display's power scheduler is on as a boolean feature. The constructor marks
 * the feature supported and caches true when the display returns scheduler details, false when it
 * does not. Reads come from the cache only. Writing false disables and clears the scheduler on the
 * display if one is set; writing true changes nothing on the display and only updates the cache.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections;

namespace DisplayManagerCore.Features
{
    public class SchedulerEnable: BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public SchedulerEnable(IFeatureDevice device)
             : base(FeatureName.SchedulerEnable, FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerEnable), false)
        {
            // If the device exists
            this._device = device ?? throw new System.ArgumentNullException("device", "Feature Device cannot be null");

            // Initialize
            Initialize();

            IsSupported = true;

            // Determine if the schedule has been previously set in monitor
            ArrayList schedulerDetails = new ArrayList();
            // The success flag of the details query, not the details themselves, becomes the
            // initial value.
            bool value = _device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails);

            // Update the scheduler feature's value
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
            // Returns the cached value without asking the display.
            value = GetValueLocal();
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            ArrayList schedulerDetails = new ArrayList();
            
            if (!IsValidValue(value))
            {
                return false;
            }
            else if (!(bool)value && _device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails))
            {
                // Disable and clear the scheduler
                if (!_device.GetDisplayControls().PowerSchedulerHandler.DisableScheduler(_device.GetDeviceId()))
                {
                    // If disabling fails, this returns false, so SetValue keeps the old cached
                    // value.
                    return false;
                }
            }
            // Writing true, or writing false when no schedule is set, succeeds with no change on
            // the display.
            return true;
        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only when the display step succeeded.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
