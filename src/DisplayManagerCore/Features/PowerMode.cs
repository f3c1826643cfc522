using System;
using System.Collections.Generic;
using DisplayManagerCore.Defines;
using Newtonsoft.Json.Linq;
using Serilog;
using Enumerations = HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Implements the "Power_Mode" feature. 
    /// </summary>
    public class PowerMode : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// The display value is read only when Initialize marked the feature supported; a failed
        /// read leaves the local value at its default.
        /// </summary>
        public PowerMode(IFeatureDevice device) : base(FeatureName.PowerMode, FeatureNameDefines.GetFeatureLabel(FeatureName.PowerMode))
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

            // Only a null list is rejected here; an empty one reaches UpdatePossibleValues as an
            // empty description list.
            if (subFunctionArray is null)
            {
                return;
            }

            var descriptionList = new List<string>();

            // Sub-functions without a description mapping are left out of the possible values.
            foreach (var vcpSubFunction in subFunctionArray)
            {
                if (FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.PowerMode, vcpSubFunction, out string description))
                {
                    descriptionList.Add(description);
                }
            }

            // IsSupported is set only when the possible values are accepted.
            if (!UpdatePossibleValues(descriptionList))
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

            // Get the raw VCP value of the power mode from monitor. 
            if (!_device.GetDisplayControls().GetPowerMode(_device.GetDeviceId(), out Enumerations.VCPSubFunction subFunction))
            {
                return false;
            }

            // TYPE_INVALID counts as a successful read with a null value, which the constructor
            // still stores locally.
            if (subFunction == Enumerations.VCPSubFunction.TYPE_INVALID)
            {
                return true;
            }

            if (!FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.PowerMode, subFunction, out string description))
            {
                return false;
            }
            value = description;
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

            // A non-string value becomes null here and is still passed to the lookup; only an
            // INVALID result stops the write.
            var stringValue = value as string;

            var vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction(FeatureName.PowerMode, stringValue);

            if(vcpSubFunction == Enumerations.VCPSubFunction.INVALID)
            {
                return false;
            }

            return _device.GetDisplayControls().SetPowerMode(_device.GetDeviceId(), vcpSubFunction);

        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only after the display accepts the value, because && skips
            // SetValueLocal on a failed write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
