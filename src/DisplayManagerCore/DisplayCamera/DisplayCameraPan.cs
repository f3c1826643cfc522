using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using HP.ExternalDisplayControl.Display;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraPan class represents the pan setting for the display camera.
    /// It implements methods to get and set the pan value.
    /// </summary>
    public class DisplayCameraPan : IntFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for DisplayCameraPan class
        public DisplayCameraPan(IFeatureDevice device) : base(CameraFeatureName.CameraPan, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraPan), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // Visibility is set after Initialize because only a successful Initialize marks the
            // feature as supported.
            IsVisible = IsSupported;
        }

        // Initializes the feature definition
        public override void Initialize()
        {
            // On a failed or null read, IsSupported is left as it was. The 0 to 100 range from the
            // constructor also stays in place.
            if (!(_device.GetDisplayControls().CameraHandler.GetPanStatus(_device.GetDeviceId(), out CameraPropertyValues panCurrValue)) || (panCurrValue == null))
            {
                Log.Information("Failed to get value for feature Display Camera Pan while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }
            // The range is replaced with the camera's own range before the current value is
            // stored. For example, with min -10, max 10 and step 1, a current value of -5 is
            // accepted even though it lies outside 0 to 100.
            UpdateRange(panCurrValue.Minimum, panCurrValue.Maximum, panCurrValue.SteppingDelta);
            SetValueLocal(panCurrValue.CurrentValue);
            IsSupported = true;
        }

        // Dispose method to release resources held by DisplayCameraPan
        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            // The out value stays null on failure.
            if (!(_device.GetDisplayControls().CameraHandler.GetPanStatus(_device.GetDeviceId(), out CameraPropertyValues panCurrValue)))
            {
                return false;
            }
            value = panCurrValue.CurrentValue;
            return true;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            if(value is int)
            {
                int panValue = (int)value;
                // A value that is not an int, or falls outside the camera range, returns false
                // without any device call.
                if (IsValidValue(panValue))
                {
                    return _device.GetDisplayControls().CameraHandler.SetPanStatus(_device.GetDeviceId(), panValue);
                }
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
            return GetValueLocal();
        }
    }
}
