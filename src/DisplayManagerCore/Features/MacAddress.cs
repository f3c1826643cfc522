/*
 * Exposes the display's MAC address as a read-only string that is read once in the constructor. If
 * that read fails, the feature stays unsupported and Initialize is not called. Otherwise the
 * address is cached. Every setter and display read refuses, so GetValue only ever returns that
 * cached string.
 */
using System;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl;

namespace DisplayManagerCore.Features
{
    public class MacAddress : StringFeatureDefinition
    {
        private IFeatureDevice _device;
        public MacAddress(IFeatureDevice device) :
            base(FeatureName.MacAddress, FeatureNameDefines.GetFeatureLabel(FeatureName.MacAddress))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            IsReadOnly = true;
            
            if (!_device.GetDisplayControls().GetMACAddress(_device.GetDeviceId(), out string val))
            {
                return;
            }
            
            // IsSupported reflects whether the cache accepted the string returned by
            // GetMACAddress.
            IsSupported = SetValueLocal(val);

            Initialize();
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
