/*
 * Handles display brightness as an integer feature with bounds 0 and 100. The feature counts as
 * supported only when the display's supported feature list contains the matching master function;
 * the constructor then reads the current level into the cache. SetValue first switches auto
 * brightness off if it is on, then writes to the display, then caches the value. After a
 * successful write it also re-reads the power consumption feature and stores the new reading.
 */
using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;
using Serilog;

namespace DisplayManagerCore.Features
{
    public class DisplayBrightness : IntFeatureDefinition
    {
        private IFeatureDevice _device;


        /// <summary>
        /// The 0 and 100 passed to the base are the value bounds.
        /// </summary>
        public DisplayBrightness(IFeatureDevice device) : base(FeatureName.Brightness, FeatureNameDefines.GetFeatureLabel(FeatureName.Brightness), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out object value))
                SetValueLocal(value);
        }

        public override void Initialize()
        {
            // A null supported-feature list also leads to null here through ?., so the feature
            // stays unsupported.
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

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;

            if (!_device.GetDisplayControls().GetBrightness(_device.GetDeviceId(), out int intValue))
                return false;

            value = intValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            var commandSuccessful = false;

            // A boxed value that is not an int, such as a long or a string, is rejected before any
            // display call.
            if (!(value is int intValue) || !IsValidValue(intValue))
                return commandSuccessful;

            commandSuccessful = _device.GetDisplayControls().SetBrightness(_device.GetDeviceId(), intValue);

            if (!commandSuccessful)
                return commandSuccessful;

            // Update the power consumption value as well if this one was adjusted correctly
            FeatureDefinition powerConsumptionFeature = _device.GetFeatureDefinition(FeatureName.PowerConsumption);
            // A device without a power consumption feature still reports the brightness write as
            // successful.
            if (powerConsumptionFeature == null)
                return true;

            // If the re-read fails, the cached power value keeps its old reading and the method
            // still returns true.
            if (powerConsumptionFeature.GetFeatureValueFromDisplay(out object powerConsumptionValue))
                powerConsumptionFeature.SetValue(powerConsumptionValue);

            return true;
        }

        public override bool SetValue(object newValue)
        {
            // Disable the Auto Brightness if opened manually
            FeatureDefinition autoBrightnessFeature = _device.GetFeatureDefinition(FeatureName.AutoBrightness);
            // The unboxing cast requires AutoBrightness to hold a boxed bool.
            var haveToTurnAutoBrightnessOff = autoBrightnessFeature != null && (bool)autoBrightnessFeature.GetValue();
            // Auto brightness is turned off before the write and stays off even if the brightness
            // write below fails.
            if (haveToTurnAutoBrightnessOff)
                autoBrightnessFeature.SetValue(false);

            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
