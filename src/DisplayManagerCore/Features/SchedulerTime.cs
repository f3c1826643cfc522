/*
 * Holds the scheduler's trigger time as a string, as a child setting of PowerScheduler, read from
 * position 1 of the scheduler details. Written values are only cached, and PowerScheduler passes
 * them unchanged as the time string in its EnableScheduler call. Unlike SchedulerEndDateTime, it
 * does not set IsSupported itself, so support is whatever the inherited Initialize leaves.
 */
using System.Collections;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class SchedulerTime : StringFeatureDefinition
    {
        private IFeatureDevice _device;
        private int _schedulerTimeIndex = 1;

        public SchedulerTime(IFeatureDevice device) : base(Defines.FeatureName.SchedulerTime, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.SchedulerTime))
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = false;

            Initialize();

            if (GetFeatureValueFromDisplay(out object value))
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

        public override bool IsValidValue(object newValue)
        {
            // Null and empty strings are rejected here, but the time format itself is not checked.
            return newValue is string value && !string.IsNullOrEmpty(value);
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;  // Value is set by PowerScheduler.SetFeatureValueToDisplay.
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            var schedulerDetailsList = new ArrayList();
            if (!_device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(
                _device.GetDeviceId(), ref schedulerDetailsList)
                || schedulerDetailsList.Count <= 0)
            {
                return false;
            }

            // An entry at this position that is not a string fails the read, and the value stays
            // null.
            if (schedulerDetailsList[_schedulerTimeIndex] is not string schedulerTime)
            {
                return false;
            }
            value = schedulerTime;

            return true;
        }
    }
}
