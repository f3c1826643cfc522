/*
 * Exposes the action of the display's power scheduler as an enumerated feature whose choices are
 * all the strings in SchedulerActionValues.SchedulerActionToString. The choices come from that
 * fixed table rather than from the display, and support is set whenever UpdatePossibleValues
 * accepts them. The current action is read from the scheduler details list the display returns.
 * Writes touch only the local cache; SetFeatureValueToDisplay reports success without contacting
 * the display.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;
using System.Collections;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Supports changes on value change.
    /// </summary>
    public class SchedulerActionSelect: EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// Position in the scheduler details list that holds the action; this class never assigns
        /// it, so it stays at zero.
        /// </summary>
        private Int32 _SchedulerActionIndex; 

        public SchedulerActionSelect(IFeatureDevice device)
             : base(FeatureName.SchedulerAction, FeatureNameDefines.GetFeatureLabel(FeatureName.SchedulerAction))
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");

            Initialize();

            // The display read runs even when Initialize did not mark the feature supported.
            object newValue;
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
            }
        }

        public override void Initialize()
        {
            List<string> possibleValues = new List<string>();
            foreach (string schedulerAction in SchedulerActionValues.SchedulerActionToString.Values)
            {
                possibleValues.Add(schedulerAction);
            }

            if (!UpdatePossibleValues(possibleValues))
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
            ArrayList schedulerDetails = new ArrayList();

            // Get the scheduler details
            if (!_device.GetDisplayControls().PowerSchedulerHandler.GetSchedulerDetails(_device.GetDeviceId(), ref schedulerDetails) || schedulerDetails.Count <= 0)
            {
                return false;
            }

            // The entry at that position must be a SchedulerAction; any other type fails the read.
            object tempAction = schedulerDetails[_SchedulerActionIndex];
            SchedulerAction schedulerAction;

            if (tempAction is SchedulerAction)
            {
                schedulerAction = (SchedulerAction)tempAction;
            }
            else
            {
                return false;
            }

            string enumString;
            // An action with no string mapping fails the read and leaves the cache unchanged.
            if (!FeatureValuesDefines.GetSchedulerActionString(schedulerAction, out enumString))
            {
                return false;
            }

            value = enumString;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return true;
        }

        public override bool SetValue(object newValue)
        {
            // Only the cache changes; nothing is sent to the display.
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
