/*
 * Exposes the display's input selection as an enumerated feature whose choices are string labels.
 * Initialize asks the display for its supported raw input values and turns each into a label. It
 * stores each label with its sub-function in _inputSourceMappings, whose keys become the base's
 * possible values. Reads translate the current sub-function to a label and accept it only if the
 * label is in that map, and writes look a label up in the map to find the sub-function to send.
 * SetValue writes to the display before updating the cache.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DisplayManagerCore.Features
{
    public class InputSource : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// The map is filled only by Initialize. Its keys are the labels offered as possible
        /// values, so reads and writes share one translation.
        /// </summary>
        private Dictionary<string, VCPSubFunction> _inputSourceMappings;

        public InputSource(IFeatureDevice device)
            : base(FeatureName.InputSource, FeatureNameDefines.GetFeatureLabel(FeatureName.InputSource))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // The map is created before Initialize because Initialize writes into it.
            _inputSourceMappings = new Dictionary<string, VCPSubFunction>();
           
            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            if (!_device.GetDisplayControls().GetSupportedInputSourceValues(_device.GetDeviceId(), out var inputSourceRawValues))
            {
                return;
            }

            if (inputSourceRawValues == null || inputSourceRawValues.Count == 0)
            {                
                return;
            }

            foreach (var subFeature in inputSourceRawValues)
            {
                // Raw values with no known label are skipped and never offered as choices.
                if (FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.InputSource, subFeature, out string label))
                {
                    // Indexer assignment means that if two raw values share a label, the later one
                    // wins instead of throwing.
                    _inputSourceMappings[label] = subFeature;
                }
            }

            // update the possible values from new mappings
            if (!UpdatePossibleValues(_inputSourceMappings.Keys.ToList()))
            {
                return;
            }

            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            // After Dispose the map is null, so no read or write may follow.
            _inputSourceMappings.Clear();
            _inputSourceMappings = null;

            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = string.Empty;
            if (!_device.GetDisplayControls().GetInputSelect(_device.GetDeviceId(), out VCPSubFunction val))
            {
                return false; 
            }
            
            if (val == VCPSubFunction.Reserved)
            {
                return true;
            }
            
            string strVal;
            // A current input whose label is not among those gathered at Initialize is rejected,
            // for example a sub-function the display did not list as supported.
            if (!FeatureValuesDefines.GetVCPSubFunctionString(FeatureName.InputSource, val, out strVal) || 
                !_inputSourceMappings.ContainsKey(strVal))
            {                
                return false;
            }

            value = strVal;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if(!IsValidValue(value))
            {
                return false;
            }

            // A non-string becomes string.Empty so that TryGetValue never receives a null key,
            // which the dictionary would reject with an exception.
            string s = value as string ?? string.Empty;
            if (!_inputSourceMappings.TryGetValue(s, out var vcpSubVal))
            {
                return false;
            }

            return _device.GetDisplayControls().SetInputSelect(_device.GetDeviceId(), vcpSubVal);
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
