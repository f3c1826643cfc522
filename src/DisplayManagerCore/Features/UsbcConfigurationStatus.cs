/*
 * Exposes the display's USB-C configuration as an enumerated feature of string labels. Initialize
 * takes the sub-features listed under the matching supported-feature entry and maps each one to a
 * label. It keeps label and sub-function pairs in _usbcConfigMappings, whose keys become the
 * base's possible values. Reads translate the current sub-function into a label and keep it only
 * if the label is in the map, and writes look the label up in the map to find the sub-function to
 * send. SetValue writes to the display before updating the cache, and Dispose drops both the
 * device and the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class UsbcConfigurationStatus : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// The keys are exactly the possible values handed to the base, so any label that can be
        /// chosen can be translated back to a sub-function.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _usbcConfigMappings;

        public UsbcConfigurationStatus(IFeatureDevice device) :
            base(FeatureName.UsbcConfigurationStatus,
                FeatureNameDefines.GetFeatureLabel(FeatureName.UsbcConfigurationStatus))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // The map must exist before Initialize runs, since Initialize fills it.
            _usbcConfigMappings = new Dictionary<string, VCPSubFunction>();

            Initialize();
            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            var features = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            var vcpUsbcConfigFeatures = features?.Find(s =>
                s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name))?.SubFeatures;

            // A missing entry, a missing sub-feature list or an empty one all leave the feature
            // unsupported.
            if (vcpUsbcConfigFeatures == null || vcpUsbcConfigFeatures.Count == 0)
            {
                return;
            }

            foreach (var subFeature in vcpUsbcConfigFeatures)
            {
                FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, subFeature,
                    out string label);
                // Indexer assignment means a repeated label overwrites the earlier sub-function
                // rather than throwing.
                _usbcConfigMappings[label] = subFeature;
            }

            if (!UpdatePossibleValues(_usbcConfigMappings.Keys.ToList()))
            {
                return;
            }

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            // The map is cleared and then set to null, so no read or write may follow Dispose.
            _usbcConfigMappings.Clear();
            _usbcConfigMappings = null;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;
            
            if (!_device.GetDisplayControls().GetUSBCConfiguration(_device.GetDeviceId(), out VCPSubFunction val))
            {
                return false; 
            }
            
            // Reserved counts as a successful read, and value stays at its initial string.Empty.
            if (val == VCPSubFunction.Reserved)
            {
                return true;
            }
            
            string strVal;         
            FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.UsbcConfigurationStatus, val, out strVal);
            
            // The label itself is checked rather than the lookup's return value: a null or empty
            // label, or one not gathered at Initialize, makes the read fail.
            if (string.IsNullOrEmpty(strVal) || !_usbcConfigMappings.ContainsKey(strVal))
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
            
            // Non-strings become string.Empty so that TryGetValue gets a non-null key; a label
            // missing from the map means nothing is sent.
            var s = value as string ?? string.Empty;
            if (!_usbcConfigMappings.TryGetValue(s, out var vcpSubVal))
            {
                return false;
            }

            return _device.GetDisplayControls().SetUSBCConfiguration(_device.GetDeviceId(), vcpSubVal);
        }

        public override bool SetValue(object newValue)
        {
            // The cache is updated only when SetUSBCConfiguration reports success.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
