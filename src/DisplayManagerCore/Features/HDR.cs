/*
 * Exposes the display's HDR setting as a choice among strings. Initialize builds the allowed
 * values from the sub-functions the display lists under its HDR master function, keeping only
 * those that have a string mapping, and marks the feature supported only when that list is
 * accepted. When supported, the constructor seeds the cache from the display. Other features read
 * this value as a string; for example, AutoBrightness disables itself when the value maps to HDR
 * on.
 */
using System;
using System.Collections.Generic;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class HDR : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public HDR(IFeatureDevice device) : base(Defines.FeatureName.HDR, Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.HDR))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            if (IsSupported)
            {
                //Refresh value from device
                if (GetFeatureValueFromDisplay(out object value))
                {
                    SetValueLocal(value);
                }
            }
        }

        public override void Initialize()
        {
            var hdr = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?
                .Find(
                    s => s.MasterFeature == Defines.FeatureNameDefines
                    .GetVCPMasterFunction((Defines.FeatureName)Name));

            var hdrSubFeatures = hdr?.SubFeatures;
            // A missing master entry or an empty sub-feature list leaves the feature unsupported.
            if (hdrSubFeatures == null || hdrSubFeatures.Count == 0)
            {
                return;
            }

            var values = new List<string>();

            foreach (var subFeatureIter in hdrSubFeatures)
            {
                // Sub-functions that have no string mapping are dropped without any error.
                if (Defines.FeatureValuesDefines.GetVCPSubFunctionString(
                    (Defines.FeatureName)Name, subFeatureIter, out string valueString))
                {
                    values.Add(valueString);
                }
            }

            if (!UpdatePossibleValues(values))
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
            // The value starts as an empty string rather than null, so an NA read caches an empty
            // string.
            value = string.Empty;
            VCPSubFunction state = default(VCPSubFunction);
            var hdrSetting = _device.GetDisplayControls().GetHDRSettings(_device.GetDeviceId(), ref state);
            // As in AutoSleep, InvalidSettingValue still has its state decoded; any other code
            // fails the read.
            switch (hdrSetting)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.InvalidSettingValue:
                    if (state == VCPSubFunction.NA)
                    {
                        return true;
                    }

                    if (!Defines.FeatureValuesDefines.GetVCPSubFunctionString(
                        (Defines.FeatureName)Name, state, out string resultValue))
                    {
                        return false;
                    }
                    value = resultValue;
                    return true;
            }
            return false;
        }
        
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            // A value that is not a string becomes an empty string and then goes through the same
            // sub-function lookup.
            var hdrValue = value as string ?? string.Empty;

            var valueEnum = Defines.FeatureValuesDefines.GetVCPSubFunction(
                (Defines.FeatureName)Name, hdrValue);
            if (valueEnum == VCPSubFunction.invalid)
            {
                return false;
            }

            // Only Success counts as a successful write.
            return _device.GetDisplayControls().SetHDRSettings(
                _device.GetDeviceId(), valueEnum) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
