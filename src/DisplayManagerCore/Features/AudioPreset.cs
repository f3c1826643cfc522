/*
 * Exposes the display's audio preset as an enumerated feature whose choices are the preset strings
 * the display reports as supported. The constructor stores the device, runs Initialize to build
 * the choice list, and treats the feature as supported only when that list was accepted. When
 * supported, it then seeds the local value from the display. Reads and writes go through the
 * device's display controls, translating between preset strings and VCPSubFunction values through
 * FeatureValuesDefines. SetValue writes to the display first and caches locally only after that
 * write succeeds, while GetValue returns only the cached value.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore.Features
{
    public class AudioPreset: EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        public AudioPreset(IFeatureDevice device)
             : base(FeatureName.AudioPreset, FeatureNameDefines.GetFeatureLabel(FeatureName.AudioPreset))
        {
            // A null device throws here, before any display call, so the other methods can rely on
            // _device being set until Dispose clears it.
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");

            Initialize();

            // Support follows initialization: if the display lists no sub-features for this master
            // function, or UpdatePossibleValues rejects the list, the feature stays unsupported
            // and no value is read.
            IsSupported = IsInitialized;
            if (IsSupported == false)
            {
                return;
            }
            object newValue;
            // A failed read leaves the cached value as it was; a modified or custom preset reads
            // as success with a null value, so null is cached.
            if (GetFeatureValueFromDisplay(out newValue))
            {
                SetValueLocal(newValue);
            }
        }

        public override void Initialize()
        {
            List<string> possibleValues = new List<string>();

            var features = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            // Finds the supported-feature entry whose master function matches this feature's name;
            // a null feature list or no match gives null, which the null-conditional chain carries
            // through to subFeatures.
            var audioPresetFeature = features?.Find(s => s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            List<VCPSubFunction> subFeatures = audioPresetFeature?.SubFeatures;
            if (subFeatures == null)
            {
                return;
            }
            foreach (VCPSubFunction subFeature in subFeatures)
            {
                string presetString;
                // Sub-functions with no string mapping for this feature are skipped, so the choice
                // list can be shorter than the display's list, or even empty.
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
            // After Dispose, _device is null, so the display read and write methods must not be
            // called again.
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            VCPSubFunction vcpSubFunction = new VCPSubFunction();
            
            if (!_device.GetDisplayControls().GetAudioPresetStatus(_device.GetDeviceId(), ref vcpSubFunction))
            {
                return false;
            }
            // A modified or custom preset has no named choice, so this reports success while
            // leaving value null.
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
            if (!IsValidValue(value))
            {
                return false;
            }
            else
            {
                string enumString = value as string;
                // The string is mapped back to its sub-function; Fail means it has no mapping for
                // this feature, and nothing is sent to the display.
                VCPSubFunction vcpSubFunction = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, enumString);
                if (vcpSubFunction == VCPSubFunction.Fail)
                {
                    return false;
                }
                //call dll here
                return _device.GetDisplayControls().SetAudioPresetStatus(_device.GetDeviceId(), vcpSubFunction);
            }
        }

        public override bool SetValue(object newValue)
        {
            // Short-circuit order matters: the cache is updated only if the display accepted the
            // value, so a failed write keeps the previous value.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
