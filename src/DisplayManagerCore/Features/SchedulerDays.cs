/*
 * Reports the days on which the display's power scheduler runs, as a string feature built from the
 * scheduler details list. The constructor calls Initialize, marks the feature writable, and caches
 * the day string read from the display. Writes never reach the display: SetFeatureValueToDisplay
 * reports success without any call, and SetValue only updates the cache.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Collections;
using System.Text;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Supports update to value.
    /// </summary>
    public class SchedulerDays : StringFeatureDefinition
    {
        private IFeatureDevice _device;
        public SchedulerDays(IFeatureDevice device)
             : base(FeatureName.SchedulerDays, FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerDays))
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");

            Initialize();

            IsReadOnly = false;
            object newValue;
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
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
            value = "";
            value = null;

            ArrayList schedulerDetails = new ArrayList();

            //Get the scheduler details
            if (!_device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails) || schedulerDetails.Count <= 0)
            {
                return false;
            }

            value = BuildDaysString(schedulerDetails);

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        /// <summary>
        /// Days are emitted in the key order of SchedulerOccurrenceDayMap, not in list order, and
        /// joined with no separator. A null list gives an empty string, as does a list with no day
        /// entries.
        /// </summary>
        public string BuildDaysString(ArrayList days)
        {
            if (days == null)
            {
                return "";
            }

            StringBuilder daysString = new StringBuilder();

            foreach (VCPSubFunction day in SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.Keys)
            {
                // ArrayList.Contains compares with Equals, so boxed VCPSubFunction entries match
                // these keys by value; items of other types never match.
                if (days.Contains(day))
                {
                    string dayString;
                    if (SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.TryGetValue(day, out dayString))
                    {
                        daysString.Append(dayString);
                    }
                }
            }
            return daysString.ToString();
        }
    }
}
