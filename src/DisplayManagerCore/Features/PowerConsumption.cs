/*
 * Reports the display's power consumption as a read-only string feature. Support is detected from
 * the supported feature list, and the constructor caches the first reading. SetValue only updates
 * the cache and never talks to the display, so a fresh reading comes from calling
 * GetFeatureValueFromDisplay and then SetValue, which is what DisplayBrightness does after a
 * brightness change. Exceptions thrown while reading are caught and logged, and the read then
 * counts as failed.
 */
using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class PowerConsumption : StringFeatureDefinition
    {
        private IFeatureDevice _device;


        public PowerConsumption(IFeatureDevice device) : base(FeatureName.PowerConsumption, FeatureNameDefines.GetFeatureLabel(FeatureName.PowerConsumption))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Set before Initialize so the feature is read-only from construction onward.
            IsReadOnly = true;

            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out object value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            VCPMasterFeature masterFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.
                Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            if (masterFeature == null)
                return;

            IsSupported = true;

        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool IsValidValue(object newValue)
        {
            // Only a non-empty string is valid, so the empty string returned after a failed read
            // is rejected.
            return newValue is string strValue && !string.IsNullOrEmpty(strValue);
        }

        public override bool SetValue(object newValue)
        {
            // Caches the value only; nothing is sent to the display.
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(object value)
        { 
            // There is no command in PFM for writing the Power Consumption value
            // So 'SetFeatureValueToDisplay' is not applicable
            return false;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            try
            {
                // A read that returns false also ends below with an empty value and false.
                if (_device.GetDisplayControls().GetPowerConsumption(_device.GetDeviceId(), out string strValue))
                {
                    value = strValue;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged rather than rethrown, so a failed read does not stop a
                // brightness write that triggered it.
                Log.Error($"Error getting Power Consumption value from display for device {_device.GetDeviceId()}: {ex.Message}. OSD likely open.");
            }

            // Used for both a false result and an exception.
            value = string.Empty;
            return false;
        }
    }
}
