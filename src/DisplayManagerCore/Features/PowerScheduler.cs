/*
 * Groups five scheduler settings (action, days, time, end date and occurrence) into one compound
 * feature whose value is a list of DisplaySetting entries keyed by label. Each child reads its own
 * value from the device's scheduler details, but none of them writes to the display. All writing
 * happens here: the whole list is parsed and passed to the scheduler handler in a single
 * EnableScheduler call. SetValue writes first and then updates each child's cached value,
 * disabling the scheduler if a child rejects its value, while GetValue always reads fresh from the
 * display.
 */
using System;
using System.Collections.Generic;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class PowerScheduler : CompoundFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// This far-future date is the end date used when none is given; SchedulerEndDateTime
        /// substitutes the same date for empty input.
        /// </summary>
        private readonly DateTime _maxDate = new DateTime(3000, 1, 1);

        public PowerScheduler(IFeatureDevice device) : base(Defines.FeatureName.PowerScheduler, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.PowerScheduler))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Initialize the read/write settings
            var powerAction = new SchedulerActionSelect(device);
            var daysOfWeek = new SchedulerDays(device);
            var powerTime = new SchedulerTime(device);
            var stopDate = new SchedulerEndDateTime(device);
            var occurrence = new SchedulerOccurrenceSelect(device);
            
            // Add them to the settings
            AddSetting(powerAction);
            AddSetting(daysOfWeek);
            AddSetting(powerTime);
            AddSetting(stopDate);
            AddSetting(occurrence);

            // Support starts as true and is ANDed with each child's support, so a single
            // unsupported child makes the whole scheduler unsupported.
            IsSupported = true;
            //Only Supported when all settings are supported
            foreach (var p in Settings)
            {
                IsSupported &= p.IsSupported;
            }
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool SetValue(object newValue)
        {
            // Any value other than a List<DisplaySetting> is rejected without touching the
            // display.
            if (newValue is not List<DisplaySetting> settingValueList)
            {
                return false;
            }
            //set the value locally
            bool ret = true;
            // The display write happens first, and children are updated only after the display has
            // accepted the whole schedule.
            if (!SetFeatureValueToDisplay(settingValueList))
            {
                return false;
            }
            // Each entry is matched to a child by comparing its Name with the child's Label. A
            // failing child sets the result to false and disables the scheduler on the display,
            // but the remaining entries are still applied.
            settingValueList.ForEach(newSetting =>
            {
                //if any of the settings fails make return false;
                if (!Settings.Find(v => v.Label == newSetting.Name).SetValue(newSetting.Value))
                {
                    ret = false;
                    _device.GetDisplayControls().PowerSchedulerHandler.DisableScheduler(_device.GetDeviceId());
                }
            });
            return ret;
        }

        public override object GetValue()
        {
            // The read's success flag is ignored; a failed read leaves retVal null, and that null
            // is returned.
            GetFeatureValueFromDisplay(out object retVal);
            return retVal;
        }

        //refresh value from display
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            var displaySettingList = new List<DisplaySetting>();
            //read each setting from the display
            foreach (var setting in Settings)
            {
                // Each child performs its own read of the scheduler details. The first child that
                // fails aborts the whole list, and the value is set to null.
                if (setting.GetFeatureValueFromDisplay(out object retValue))
                {
                    // Type is recorded as the name of the child's Type value.
                    var displaySetting = new DisplaySetting()
                    {
                        Name = setting.Label,
                        Type = setting.Type.ToString(),
                        Value = retValue
                    };
                    displaySettingList.Add(displaySetting);
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            value = displaySettingList;
            return true;
        }

        //set value to display
        public override bool SetFeatureValueToDisplay(object value)
        {
            // These defaults apply to any entry missing from the list: Shutdown at "12:00AM", the
            // DayOfWeek occurrence, the far-future end date and an empty days list.
            SchedulerAction schedulerAction = SchedulerAction.Shutdown;
            var schedulerTime = "12:00AM";
            SchedulerOccurrence schedulerOccurrence = SchedulerOccurrence.DayOfWeek;
            var schedulerEndDateTime = _maxDate;
            var schedulerDays = new List<VCPSubFunction>();

            if (value is List<DisplaySetting> settingValueList)
            {
                foreach (var setting in settingValueList)
                {
                    // Entries are matched by label, and a name that matches none of the five
                    // labels is ignored.
                    if (setting.Name == Defines.FeatureNameDefines.GetFeatureLabel(
                        Defines.FeatureName.SchedulerAction))
                    {
                        // An unknown action string fails the whole write before anything is sent
                        // to the display.
                        if (!Defines.SchedulerActionValues.StringToSchedulerAction.TryGetValue(
                            (string)setting.Value, out SchedulerAction enumValue))
                        {
                            return false;
                        }
                        schedulerAction = enumValue;
                    }
                    else if (setting.Name == Defines.FeatureNameDefines.GetFeatureLabel(
                        Defines.FeatureName.SchedulerTime))
                    {
                        schedulerTime = (string)setting.Value;
                    }
                    else if (setting.Name == Defines.FeatureNameDefines.GetFeatureLabel(
                        Defines.FeatureName.SchedulerOccurrence))
                    {
                        if (!Defines.SchedulerOccurrenceValues.StringToSchedulerOccurrence.TryGetValue(
                            (string)setting.Value, out SchedulerOccurrence enumValue))
                        {
                            return false;
                        }
                        schedulerOccurrence = enumValue;
                    }
                    else if (setting.Name == Defines.FeatureNameDefines.GetFeatureLabel(
                        Defines.FeatureName.SchedulerEndDateTime))
                    {
                        // A null or empty end date keeps _maxDate. A non-empty one must parse with
                        // DateTime.TryParse under the current culture; for example, "3000-01-01"
                        // parses back to _maxDate.
                        if(!string.IsNullOrEmpty((string)setting.Value))
                        {
                            if (!DateTime.TryParse((string)setting.Value, out DateTime dateTime))
                            {
                                return false;
                            }
                            schedulerEndDateTime = dateTime;
                        }
                    }
                    else if (setting.Name == Defines.FeatureNameDefines.GetFeatureLabel(
                        Defines.FeatureName.SchedulerDays))
                    {
                        if (!BuildDaysList((string)setting.Value, out schedulerDays))
                        {
                            return false;
                        }
                    }
                }

                // The EnableScheduler overload is chosen by occurrence. Disabled and Once send
                // neither an end date nor days; Monthly, Weekly and Daily add the end date. Any
                // other occurrence, including the default DayOfWeek, also sends the days list.
                if(schedulerOccurrence == SchedulerOccurrence.Disabled || schedulerOccurrence == SchedulerOccurrence.Once)
                {
                    return _device.GetDisplayControls().PowerSchedulerHandler.EnableScheduler(
                        _device.GetDeviceId(), schedulerAction, schedulerTime, 
                        schedulerOccurrence);
                }
                else if (schedulerOccurrence == SchedulerOccurrence.Monthly || schedulerOccurrence == SchedulerOccurrence.Weekly
                    || schedulerOccurrence == SchedulerOccurrence.Daily)
                {
                    return _device.GetDisplayControls().PowerSchedulerHandler.EnableScheduler(
                        _device.GetDeviceId(), schedulerAction, schedulerTime,
                        schedulerOccurrence, schedulerEndDateTime);
                }
                return _device.GetDisplayControls().PowerSchedulerHandler.EnableScheduler(
                    _device.GetDeviceId(), schedulerAction, schedulerTime,
                    schedulerOccurrence, schedulerEndDateTime, schedulerDays);
            }
            return false;
        }

        /// <summary>
        /// Turns a string of day labels into one code per day known to SchedulerOccurrenceDayMap. A
        /// label that appears in days contributes its own code, and an absent label contributes its
        /// counterpart from SchedulerOccurrenceDayMapOnOff. Matching uses substring Contains.
        /// Example: if days holds only the first day's label, the result is that day's code
        /// followed by the counterpart codes of every other day, in the map's enumeration order.
        /// Null or empty input returns true with a null list.
        /// </summary>
        public bool BuildDaysList(string days, out List<VCPSubFunction> dayListOut)
        {
            if (string.IsNullOrEmpty(days))
            {
                dayListOut = null;
                return true;
            }

            var daysList = new List<VCPSubFunction>();
            foreach (var item in Defines.SchedulerOccurrenceValues.SchedulerOccurrenceDayMap.Values)
            {
                if (days.Contains(item))
                {
                    // A present label with no inverse entry is skipped silently, whereas an absent
                    // label without a counterpart fails the whole list.
                    if (Defines.SchedulerOccurrenceValues.SchedulerOccurrenceDayMapInverse.TryGetValue(
                        item, out VCPSubFunction value))
                    {
                        daysList.Add(value);
                    }
                }
                else
                {
                    if (Defines.SchedulerOccurrenceValues.SchedulerOccurrenceDayMapInverse.TryGetValue(
                        item, out VCPSubFunction schedulerDay))
                    {
                        if (!Defines.SchedulerOccurrenceValues.SchedulerOccurrenceDayMapOnOff.TryGetValue(
                            schedulerDay, out VCPSubFunction invertedSchedulerDay))
                        {
                            dayListOut = null;
                            return false;
                        }
                        daysList.Add(invertedSchedulerDay);
                    }
                }
            }

            dayListOut = daysList;
            return true;
        }

        public override bool IsEnable
        {
            get
            {
                return !ShouldBeDisabled();
            }
        }

        private bool ShouldBeDisabled()
        {
            var schedulerDetailsList = new System.Collections.ArrayList();
            // The scheduler counts as disabled whenever its details cannot be read; the returned
            // list contents are not used.
            if (_device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(
                _device.GetDeviceId(), ref schedulerDetailsList))
            {
                return false;
            }

            return true;
        }
    }
}
