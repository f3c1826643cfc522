/*
 * Holds the scheduler's recurrence as a string choice, as a child setting of PowerScheduler.
 * Initialize offers every string in SchedulerOccurrenceToString as a possible value, without
 * asking the display, and marks the feature supported when that list is accepted. Reads take the
 * SchedulerOccurrence value at position 2 of the scheduler details and convert it to its string.
 * Writes only update the cache, since PowerScheduler sends the schedule.
 */
using System.Collections;
using System.Collections.Generic;
using HP.ExternalDisplayControl.Enumerations;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class SchedulerOccurrenceSelect : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        private int _schedulerOccurrenceIndex = 2;

        public SchedulerOccurrenceSelect(IFeatureDevice device) : base(Defines.FeatureName.SchedulerOccurrence, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.SchedulerOccurrence))
        {
            _device = device ?? throw new System.ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            if (GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            var occurrences = new List<string>();
            // The possible values come from a static table, so every instance gets the same list.
            foreach (var occurrenceIter in Defines.SchedulerOccurrenceValues.SchedulerOccurrenceToString.Values)
            {
                occurrences.Add(occurrenceIter);
            }
            if (!UpdatePossibleValues(occurrences))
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

            SchedulerOccurrence occurrence;
            // The entry must already be a SchedulerOccurrence value; a string or any other type
            // fails the read.
            if (schedulerDetailsList[_schedulerOccurrenceIndex] is SchedulerOccurrence displayOccurrence)
            {
                occurrence = displayOccurrence;
            }
            else
            {
                return false;
            }

            // An occurrence that has no string mapping fails the read.
            if (!Defines.FeatureValuesDefines.GetSchedulerOccurrenceString(
                occurrence, out string valueString))
            {
                return false;
            }

            value = valueString;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;  // Value is set by PowerScheduler.SetFeatureValueToDisplay.
        }

        public override bool SetValue(object newValue)
        {
            // Only the cache is updated here. PowerScheduler maps the string back to an occurrence
            // through StringToSchedulerOccurrence when it writes the schedule.
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
