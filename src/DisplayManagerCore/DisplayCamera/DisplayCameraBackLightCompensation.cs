using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using System;
using System.Linq;
using HP.ExternalDisplayControl.Display;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraBackLightCompensation class represents the backlight compensation setting for the display camera.
    /// It implements methods to get and set the backlight compensation value.
    /// </summary>
    public class DisplayCameraBackLightCompensation : BoolFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for DisplayCameraBackLightCompensation class
        public DisplayCameraBackLightCompensation(IFeatureDevice device) 
            : base(CameraFeatureName.CameraBackLightCompensation, 
                  CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraBackLightCompensation), 
                  false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Support is decided by whether the first read succeeds. The same read also supplies
            // the initial value.
            IsSupported = GetFeatureValueFromDisplay(out object value);
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information("Failed to get value for feature Display Camera BackLight Compensation while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }

            SetValueLocal(value);
        }

        // Dispose method to release resources held by DisplayCameraBackLightCompensation
        public override void Dispose()
        {
            // Calls made after this would dereference a null device, so the instance must not be
            // used after disposal.
            _device = null;
            base.Dispose();
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if(!_device.GetDisplayControls().CameraHandler.GetBackLightCompensationStatus(_device.GetDeviceId(), out CameraPropertyValues backlightCompensation))
            {
                value = null;
                return false;
            }

            // Only a raw value of exactly 1 reads as on. A value of 0, or any other value such as
            // 2, reads as off.
            value = backlightCompensation.CurrentValue == 1; // 1 for ON, 0 for OFF
            return true;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (value is bool)
            {
                bool enableCompensation = (bool)value;
                if (!IsValidValue(enableCompensation))
                {
                    return false;
                }
                // The bool is written back as 1 or 0, which matches the read rule above.
                return _device.GetDisplayControls().CameraHandler.SetBackLightCompensationStatus(_device.GetDeviceId(), enableCompensation ? 1 : 0); // 1 for ON, 0 for OFF
            }
            return false;
        }

        // Sets the value for the feature
        public override bool SetValue(object newValue)
        {
            // The device is written first. The local value changes only if the device accepts the
            // write.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        // Retrieves the value of the feature
        public override object GetValue()
        {
            // Returns the cached value. It does not read from the camera.
            return GetValueLocal();
        }
    }
}
