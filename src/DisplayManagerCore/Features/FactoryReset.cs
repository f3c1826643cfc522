/*
 * Wraps the display's factory reset command as a boolean feature whose value is always true.
 * Reading never touches the display. Setting any value runs the reset and then resyncs the
 * device's settings so that other features pick up the reset values. Support comes from the
 * device's check for the factory reset master function.
 */
using System;
using HP.ExternalDisplayControl.Enumerations;

namespace DisplayManagerCore.Features
{
    public class FactoryReset : BoolFeatureDefinition
    {
        private IFeatureDevice _device;

        public FactoryReset(IFeatureDevice device) : base(
            Defines.FeatureName.FactoryReset, 
            Defines.FeatureNameDefines.GetFeatureLabel(Defines.FeatureName.FactoryReset),
            false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            Initialize();
            IsSupported = device.GetDisplayControls().IsFeatureSupported(device.GetDeviceId(), VCPMasterFunction.FactoryReset);
            // The cache is set to true whether or not the feature is supported.
            SetValueLocal(true);
        }

        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = true;
            return true;
        }
        
        public override bool SetFeatureValueToDisplay(object value)
        {
            // The value argument is ignored, so any value triggers the reset.
            return _device.GetDisplayControls().ExecuteFactoryReset(_device.GetDeviceId());
        }

        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && RefreshAllSettings();
        }

        public override object GetValue()
        {
            return true;
        }

        private bool RefreshAllSettings()
        {
            // The sync runs first, and then the excluded features are refreshed through the
            // display's FeatureUpdateEvent. If the device is not a Display, this returns false
            // even though the reset and the sync have already run.
            OSDSyncManager.SyncNow(_device.GetDeviceId());

            // To refresh features upon factory reset
            if (_device is Display dev)
            {
                OSDSyncManager.RefreshExcludedFeatures(_device, dev.FeatureUpdateEvent);
                return true;
            }
            return false;
        }
    }
}
