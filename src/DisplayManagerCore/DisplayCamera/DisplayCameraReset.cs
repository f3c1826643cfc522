using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using System;
using System.Linq;
using HP.ExternalDisplayControl.Display;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// CameraReset class represents the camera reset feature.
    /// It inherits from BoolFeatureDefinition and provides methods to get and set the camera reset status.
    /// </summary>
    public class CameraReset : BoolFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for CameraReset class
        public CameraReset(IFeatureDevice device) 
            : base(CameraFeatureName.CameraReset,
                  CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraReset), 
                  false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            
            Initialize();
            // Reset is always reported as supported, without asking the camera.
            IsSupported = true;
            SetValueLocal(true);
        }

        // Dispose method to release resources held by CameraReset
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            base.Dispose();
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // There is no state to read back, so the value is always true.
            value = true;
            return true;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            // The value passed in is ignored. Any call triggers a reset.
            return _device.GetDisplayControls().CameraHandler.ExecuteCameraReset(_device.GetDeviceId());
        }

        // Sets the value for the feature
        public override bool SetValue(object newValue)
        {
            // After a successful reset, a resync runs so that other cached camera features pick up
            // the values the camera now holds.
            return SetFeatureValueToDisplay(newValue) && RefreshAllSettings();
        }

        // Retrieves the value of the feature
        public override object GetValue()
        {
            // Always true, whatever was set last.
            return true;
        }

        // Local function to refresh all settings
        private bool RefreshAllSettings()
        {
            // The sync result is not checked, so this method always returns true.
            OSDSyncManager.SyncNow(_device.GetDeviceId());
            return true;
        }
    }
}
