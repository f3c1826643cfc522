/*
 * Exposes the monitor's hardware revision string as a read-only feature, captured once in the
 * constructor from the monitor helper's MonitorInfo. Writes and display reads are refused, so
 * GetValue always returns the value cached at construction.
 */
using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class HardwareRevision : StringFeatureDefinition
    {
        private IFeatureDevice _device;
        public HardwareRevision(IFeatureDevice device) :
            base(FeatureName.HardwareRevision, FeatureNameDefines.GetFeatureLabel(FeatureName.HardwareRevision))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            IsReadOnly = true;
            MonitorInfo mInfo = null;
            
            // If MonitorHelperInstance is null, the expression becomes null == false, which is
            // false, so construction continues with mInfo still null.
            if (_device.GetDisplayControls().MonitorHelperInstance?.GetMonitorInfo(_device.GetDeviceId(), ref mInfo) == false)
            {
                return;
            }
            
            // The null-conditional chain turns a missing info or firmware block into null, and
            // IsSupported mirrors whether SetValueLocal accepted the value.
            IsSupported = SetValueLocal(mInfo?.FirmwareInfo?.HWRevision);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            
            base.Dispose();
        }
        public override bool SetValue(object newValue)
        {
            return false;
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            return false;
        }
    }
}
