/*
 * Exposes the display's port mode as a choice among strings. Initialize collects the string forms
 * of the sub-functions listed under the port mode master function and records success in
 * IsInitialized. The constructor then copies that into IsSupported and, when supported, seeds the
 * cache from the display's current port mode. Writes convert the string back to a sub-function and
 * send it to the display before updating the cache.
 */
using System;
using System.Collections.Generic;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class PortMode : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        public PortMode(IFeatureDevice device) : base(Defines.FeatureName.PortMode, Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.PortMode))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();

            // Support is set here from IsInitialized, not inside Initialize as HDR does it.
            IsSupported = IsInitialized;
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
            var portSelect = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?
                .Find(
                    s => s.MasterFeature == Defines.FeatureNameDefines
                    .GetVCPMasterFunction((Defines.FeatureName)Name));

            var portSubFeatures = portSelect?.SubFeatures;
            // Only a null list stops initialization here. An empty sub-feature list still reaches
            // UpdatePossibleValues with no values.
            if (portSubFeatures == null)
            {
                return;
            }

            var values = new List<string>();

            foreach (var subFeatureIter in portSubFeatures)
            {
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
            VCPSubFunction state = default(VCPSubFunction);
            // Any code other than Success fails the read, including InvalidSettingValue, which HDR
            // and AutoSleep accept.
            if (_device.GetDisplayControls().GetCurrentDisplayPortMode(
                _device.GetDeviceId(), ref state) != VCPErrorCode.Success)
            {
                return false;
            }

            // An NA state is a successful read that leaves the value null.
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
        
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }
            // A value that is not a string becomes null before the lookup.
            var stateValue = value as string;

            var valueEnum = Defines.FeatureValuesDefines.GetVCPSubFunction(
                (Defines.FeatureName)Name, stateValue);
            if (valueEnum == VCPSubFunction.invalid)
            {
                return false;
            }

            return _device.GetDisplayControls().SetDisplayPortMode(
                _device.GetDeviceId(), valueEnum) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // The display is written first, so the cache changes only when the display accepts the
            // new mode.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
