/*
 * Holds the scheduler's end date as a string, as a child setting of PowerScheduler. The date is
 * read from position 3 of the device's scheduler details list. Written values stay only in the
 * cache, because PowerScheduler sends the full schedule to the display. SetValue replaces an empty
 * value with a far-future date.
 */
using System;
using System.Collections;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class SchedulerEndDateTime : StringFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// This is the position of the end date in the list returned by GetSchedulerDetails.
        /// </summary>
        private int _schedulerEndDateTimeIndex = 3;

        public SchedulerEndDateTime(IFeatureDevice device) : base(Defines.FeatureName.SchedulerEndDateTime, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.SchedulerEndDateTime))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            IsReadOnly = false;

            Initialize();
            // The feature is always marked supported, whatever Initialize did, so it never blocks
            // PowerScheduler's combined support check.
            IsSupported = true;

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

        /// <summary>
        /// An empty string fails this check, even though SetValue accepts an empty string and
        /// replaces it.
        /// </summary>
        public override bool IsValidValue(object newValue)
        {
            return newValue is string value && !string.IsNullOrEmpty(value);
        }

        public override bool SetValue(object newValue)
        {
            // Example: "" becomes "3000-01-01", which PowerScheduler parses back to its own
            // _maxDate. A null value is not a string, so it passes through unchanged.
            if (newValue is string value && string.IsNullOrEmpty(value))
            {
                var maxDate = new DateTime(3000, 1, 1);
                newValue = maxDate.ToString("yyyy-MM-dd");
            }
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // This returns true without any display call, because PowerScheduler performs the
            // actual write.
            return true;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            var schedulerDetailsList = new ArrayList();
            // If the details cannot be read or the list is empty, the read fails.
            if (!_device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(
                _device.GetDeviceId(), ref schedulerDetailsList) 
                || schedulerDetailsList.Count <= 0)
            { 
                return false;
            }

            try
            {
                // An entry at this position that is not a string fails the read.
                if (schedulerDetailsList[_schedulerEndDateTimeIndex] is not string endDate)
                {
                    return false;
                }
                value = endDate;
            }
            catch
            {
                // An index past the end of the list throws. The catch treats that as an
                // unconfigured end date and reports success with a null value.
                Log.Debug($"SchedulerEndDateTime: End date time for display is not configured.");
                value = null;
                return true;
            }

            return true;
        }
    }
}
