/*
 * Exposes the display's auto sleep mode as an on/off feature. Initialize marks it supported when
 * the matching master function appears in the device's supported feature list, and the constructor
 * then seeds the cached value from the display. Writes go to the display before the cache. While
 * the device's power mode feature holds the value that maps to power-off mode, the feature reports
 * itself disabled, and GetValue forces it back on by writing true when the cached value is false.
 */
using System;
using System.Linq;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class AutoSleep : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public AutoSleep(IFeatureDevice device) : base(
            Defines.FeatureName.AutoSleep, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.AutoSleep),
            false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            
            // Refresh value from device
            if (IsSupported && GetFeatureValueFromDisplay(out object value))
            {
                SetValueLocal(value);
            }
        }

        public override void Initialize()
        {
            // A null feature list is treated the same as a list that lacks the feature, and both
            // leave IsSupported unchanged.
            var autoSleep = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?
                .Find(
                    s => s.MasterFeature == Defines.FeatureNameDefines
                    .GetVCPMasterFunction((Defines.FeatureName)Name));

            if (autoSleep == null)
            {
                return;
            }

            // Only the presence of the master feature is checked; its sub-features are not.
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
            VCPSubFunction state = default(VCPSubFunction);
            var autosleepSetting = _device.GetDisplayControls().GetAutoSleepModeStatus(
                _device.GetDeviceId(), ref state);
            // InvalidSettingValue is handled like Success, so the state returned with it is still
            // decoded. Any other code is a failed read.
            switch (autosleepSetting)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.InvalidSettingValue:
                    if (state == VCPSubFunction.NA)
                    {
                        return true;
                    }

                    if (!Defines.FeatureValuesDefines.GetVCPSubFunctionBool(
                        (Defines.FeatureName)Name, state, out bool resultValue))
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

            bool boolValue = value is bool b && b;

            var valueEnum = Defines.FeatureValuesDefines.GetVCPSubFunction(
                (Defines.FeatureName)Name, boolValue);
            if (valueEnum == VCPSubFunction.invalid)
            {
                return false;
            }

            // Only Success counts as a successful write, including in the case of
            // InvalidSettingValue, which the read path accepts.
            return _device.GetDisplayControls().SetAutoSleepModeStatus(
                _device.GetDeviceId(), valueEnum) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            // Example: power mode maps to PowerOffMode and the cache holds false, so
            // SetValue(true) writes on to the display and, if that succeeds, caches true. If the
            // write fails, the stale false is returned.
            if (ShouldBeDisabled())
            {
                if (GetValueLocal() is bool isEnabled && !isEnabled)
                {
                    SetValue(true);
                }
            }
            return GetValueLocal();
        }

        public override bool IsEnable
        {
            get
            {
                return !ShouldBeDisabled();
            }
        }

        private bool ShouldBeDisabled()
        {
            // The PowerMode feature's value is read on every call, so the disabled state follows
            // it without any caching here.
            string powerMode = _device.GetFeatureDefinition(Defines.FeatureName.PowerMode)?.GetValue() as string;
            if (powerMode != null && Defines.FeatureValuesDefines.GetVCPSubFunction(
                Defines.FeatureName.PowerMode, powerMode) == VCPSubFunction.PowerOffMode)
            {
                return true;
            }
            return false;
        }
    }
}
