/*
 * Exposes the display's conferencing mode as an enumerated feature. The display's supported
 * sub-functions for this master function become the allowed strings, and support depends on that
 * list being accepted. Unlike AudioPreset, values pass through NormalizeValue before use. The
 * display calls here also return a VCPErrorCode that must equal Success. SetValue normalizes once,
 * writes to the display, and caches the normalized string only after the write succeeds.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Supports changes on value change.
    /// </summary>
    public class ConferencingMode: EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        public ConferencingMode(IFeatureDevice device)
             : base(FeatureName.ConferencingMode, FeatureNameDefines.GetFeatureLabel(FeatureName.ConferencingMode))
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
           
            Initialize();

            IsSupported = IsInitialized;
            if (IsSupported == false)
            {
                return;
            }
            object newValue;
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
            }
        }

        public override void Initialize()
        {
            // Reset first, so a repeated Initialize that fails part way leaves the feature marked
            // uninitialized instead of keeping an earlier success.
            IsInitialized = false;

            var features = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            // Finds the entry for this feature's master function; a null list or no match yields
            // null, and the method returns before building any choices.
            var conferencineFeature = features?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            List<VCPSubFunction> subFeatures = conferencineFeature?.SubFeatures;
            if (subFeatures == null)
            {
                return;
            }
            List<string> possibleValues = new List<string>();
            foreach (VCPSubFunction subFeature in subFeatures)
            {
                string presetString;
                // Sub-functions without a string mapping are left out of the choices.
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out presetString))
                {
                    possibleValues.Add(presetString);
                }
            }
            if (!UpdatePossibleValues(possibleValues))
            {
                return;
            }
            IsInitialized = true;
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
            VCPSubFunction vcpSubFunction = new VCPSubFunction();
            // Any code other than Success, including ReadOnly, counts as a failed read.
            if (_device.GetDisplayControls().GetConferencingMode(_device.GetDeviceId(), ref vcpSubFunction) != VCPErrorCode.Success)
            {
                return false;
            }
            // A modified or custom mode has no named choice, so this succeeds with value left
            // null.
            if (vcpSubFunction == VCPSubFunction.ModifiedOrCustomValue)
            {
                return true;
            }

            string enumString;
            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, vcpSubFunction, out enumString))
            {
                return false;
            }
            value = enumString;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // A non-string input reaches NormalizeValue as null; a null result from it is treated
            // as rejection.
            string enumString = NormalizeValue(value as string);
            if (enumString == null)
            {
                return false;
            }
            // Fail means the normalized string has no sub-function for this feature, so nothing is
            // sent.
            VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, enumString);
            if (vcpSubFunction == VCPSubFunction.Fail)
            {
                return false;
            }
            //call dll here
            return _device.GetDisplayControls().SetConferencingMode(_device.GetDeviceId(), vcpSubFunction) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // Normalizing here as well means the cache holds the normalized string rather than the
            // caller's original text.
            string enumString = NormalizeValue(newValue as string);
            if (enumString == null)
            {
                return false;
            }
            // The cache is updated only after the display reports Success.
            return SetFeatureValueToDisplay(enumString) && SetValueLocal(enumString);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
