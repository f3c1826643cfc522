/*
 * Exposes the display's automatic input switching as an on/off feature. Support comes from the
 * display's supported-feature list, and the initial state is read through GetInputAutoSwitch and
 * cached as a bool. SetValue converts a bool or a parsable string, maps it to a VCP sub-function
 * and sends it. It caches the value only if the display accepts it. GetValue serves the cache
 * alone, and after Dispose the device is gone, so the object must not be used again.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DisplayManagerCore.Features
{
    public class AutoSwitchInputSource : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public AutoSwitchInputSource(IFeatureDevice device) :
            base(FeatureName.AutoSwitchInputSource, FeatureNameDefines.GetFeatureLabel(FeatureName.AutoSwitchInputSource))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Support has to be known before the display is read; an unsupported feature or a
            // failed read leaves the cache as it was.
            Initialize();

            if (IsSupported && GetFeatureValueFromDisplay(out var value))
            {
                SetValueLocal(value);
            }            
        }

        public override void Initialize()
        {
            var features = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            // A null feature list, or no entry whose MasterFeature matches this feature's mapped
            // master function, leaves IsSupported false.
            var vcpAutoSwitchFunction = features?.Find(s =>
                s.MasterFeature == FeatureNameDefines.GetVCPMasterFunction((FeatureName)Name));

            if (vcpAutoSwitchFunction == null)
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
            value = null;

            if (!_device.GetDisplayControls().GetInputAutoSwitch(_device.GetDeviceId(), out VCPSubFunction val))
            {
                return false; 
            }
            
            // A Reserved reply still reports success, but value stays null.
            if (val == VCPSubFunction.Reserved)
            {
                return true;
            }
            
            if (!FeatureValuesDefines.GetVCPSubFunctionBool((FeatureName)Name, val, out var boolVal))
            {                
                return false;
            }

            value = boolVal;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            VCPSubFunction vcpSubVal = FeatureValuesDefines.GetVCPSubFunction((FeatureName)Name, (bool)value);
            
            // Undefined means the bool has no VCP sub-function for this feature, so nothing is
            // sent.
            if (vcpSubVal == VCPSubFunction.Undefined)
            {
                return false;
            }

            return _device.GetDisplayControls().SetInputAutoSwitch(_device.GetDeviceId(), vcpSubVal);
        }

        public override bool SetValue(object newValue)
        {
            bool b;
            if (newValue is bool)
            {
                b = (bool)newValue;
            }
            else if (!bool.TryParse(newValue as string, out b))
            {
                return false;
            }

            // The display is written first; because && short-circuits, a refused write leaves the
            // cache unchanged, and a string such as "yes" fails TryParse before anything is sent.
            return SetFeatureValueToDisplay(b) && SetValueLocal(b);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
