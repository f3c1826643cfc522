using System;
using DisplayManagerCore.Defines;
using Newtonsoft.Json.Linq;
using Serilog;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "Sharpness" feature. 
    /// </summary>
    public class DisplaySharpness : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// The 0..7 range passed to the base is replaced in Initialize when the display reports
        /// sub-features.
        /// </summary>
        public DisplaySharpness(IFeatureDevice device) : base(FeatureName.Sharpness, FeatureNameDefines.GetFeatureLabel(FeatureName.Sharpness), 0, 7)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Call initialize to fetch the latest info from device.
            Initialize();
            if (IsSupported)
            {
                if (GetFeatureValueFromDisplay(out object value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            // This method can be improved to parse DisplayControls object to be processed/validated here and communicate it to the corresponding IsSupported and IsEnable, instead of having it all 
            // in one single method in DisplayDevice class.
            var displayControlFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));
            
            var subFunctionArray = displayControlFeature?.SubFeatures;

            if (subFunctionArray is null || subFunctionArray.Count is 0)
            {
                return;
            }

            // The range follows the number of reported sub-features: five sub-features give 1..5
            // in steps of 1.
            if (!UpdateRange(1, subFunctionArray.Count, 1))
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

        /// <summary>
        /// Override for get this.Value from monitor
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            try
            {
                // Exceptions from the display call are logged and reported as a failed read
                // instead of propagating.
                if (!_device.GetDisplayControls().GetSharpness(_device.GetDeviceId(), out var sharpnessValue))
                {
                    return false;
                }
                value = sharpnessValue;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Error getting sharpness value: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Override for set this.Value to the monitor
        /// </summary>
        /// <returns></returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only a boxed int inside the current range is written; strings and other numeric
            // types are refused.
            if (value is int && IsValidValue((int)value))
            {
                return _device.GetDisplayControls().SetSharpness(_device.GetDeviceId(), (int)value);
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // SetValueLocal runs only when the display write succeeds.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
