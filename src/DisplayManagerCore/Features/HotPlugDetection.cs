using System;
using DisplayManagerCore.Defines;
using Newtonsoft.Json.Linq;
using Serilog;
using Enumerations = HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "HotPlug_Detection" feature. 
    /// </summary>
    public class HotPlugDetection : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public HotPlugDetection(IFeatureDevice device) : base(FeatureName.HotPlugDetection, FeatureNameDefines.GetFeatureLabel(FeatureName.HotPlugDetection), false)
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

            // Supported as soon as the master feature is listed; the value itself is read
            // separately in the constructor.
            if (displayControlFeature is null)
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

            // Get the raw VCP value of the hot plug detection from monitor. 
            if (!_device.GetDisplayControls().GetHotPlugDetection(_device.GetDeviceId(), out Enumerations.VCPSubFunction subFunction))
            {
                return false;
            }

            // TYPE_INVALID counts as a successful read with a null value.
            if (subFunction == Enumerations.VCPSubFunction.TYPE_INVALID)
            {
                return true;
            }

            // A sub-function with no boolean mapping fails the read.
            if (!FeatureValuesDefines.GetVCPSubFunctionBool(FeatureName.HotPlugDetection, subFunction, out var bValue))
            {
                return false;
            }
            value = bValue;
            return true;
        }

        /// <summary>
         /// Override for set this.Value to the monitor
         /// </summary>
         /// <returns></returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // SetValue always passes a bool here. Direct callers must do the same, because the
            // unboxing cast throws for anything else.
            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction(FeatureName.HotPlugDetection, (bool)value);

            if (vcpSubFunction == Enumerations.VCPSubFunction.INVALID)
            {
                return false;
            }

            return _device.GetDisplayControls().SetHotPlugDetection(_device.GetDeviceId(), vcpSubFunction);

        }

        public override bool SetValue(object newValue)
        {
            bool setValue;

            // Accepts a bool, or a string that bool.TryParse understands such as "true" or
            // "False"; anything else is refused. The parsed bool, not the original string, is
            // written and cached.
            if (newValue is bool)
            {
                setValue = (bool)newValue;
            }
            else if (!bool.TryParse(newValue as string, out setValue))
            {
                return false;
            }

            return SetFeatureValueToDisplay(setValue) && SetValueLocal(setValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
