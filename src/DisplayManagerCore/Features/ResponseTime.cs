/*
 * Exposes the display's response time setting as an enumerated feature of string labels.
 * Initialize finds the supported-feature entry whose master function matches this feature's name
 * and turns its sub-features into labels for the base's possible values. No label map is kept, so
 * writes convert a label back to a sub-function through FeatureValuesDefines. Display calls here
 * return a VCPErrorCode rather than a bool. SetValue writes to the display first and caches only
 * on success.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DisplayManagerCore.Features
{
    public class ResponseTime : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public ResponseTime(IFeatureDevice device) :
            base(FeatureName.ResponseTime, FeatureNameDefines.GetFeatureLabel(FeatureName.ResponseTime))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            var features = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            // The null-conditional on SubFeatures makes a missing entry and a missing sub-feature
            // list both count as unsupported.
            var vcpAdvMonFeatures = features?.Find(s =>
                s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))?.SubFeatures;

            if (vcpAdvMonFeatures == null)
            {
                return;
            }

            var possibleValues = new List<string>();

            foreach (var subFeature in vcpAdvMonFeatures)
            {
                // Sub-features without a label are left out of the choices.
                if (FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, subFeature, out var label))
                {
                    possibleValues.Add(label);
                }
            }

            // If UpdatePossibleValues returns false, the feature stays unsupported.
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
            value = string.Empty;
            var result = _device.GetDisplayControls().GetResponseTime(_device.GetDeviceId(), out VCPSubFunction val);
            
            // Only Unsupported ends the read here; any other code falls through to the Reserved
            // and label checks on val.
            if (result == VCPErrorCode.Unsupported)
            {                
                return false; 
            }

            if (val == VCPSubFunction.Reserved)
            {
                // Reserved counts as a successful read with no label, and value stays at its
                // initial string.Empty.
                return true;
            }

            if (!FeatureValuesDefines.GetVCPSubFunctionString((FeatureName)Name, val, out var strVal))
            {                
                return false;
            }

            value = strVal;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {

            if (!IsValidValue(value))
            {
                return false;
            }

            var s = value as string ?? string.Empty;
            // An Undefined result from the reverse mapping means the label has no sub-function, so
            // nothing is sent.
            VCPSubFunction vcpSubVal = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, s);
            
            if (vcpSubVal == VCPSubFunction.Undefined)
            {
                return false;
            }

            // Only Success counts as written; any other code makes SetValue leave the cache
            // unchanged.
            return _device.GetDisplayControls().SetResponseTime(_device.GetDeviceId(), vcpSubVal) == VCPErrorCode.Success;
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
