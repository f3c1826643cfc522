using System;
using DisplayManagerCore.DisplayCamera;
using Serilog;
using HP.ExternalDisplayControl.Model.Camera;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Int feature created with a default range of 0–100. Initialize replaces it with the range
    /// reported by the device, and visibility depends on that first read succeeding.
    /// </summary>
    public class DisplayCameraContrast : IntFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor for the DisplayCameraContrast class.
        /// </summary>
        /// <param name="device"></param>
        public DisplayCameraContrast(IFeatureDevice device) : base(CameraFeatureName.CameraContrast, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraContrast), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // Initialize needs _device, so it runs after the assignment. A failed read leaves
            // IsSupported false, which hides the feature.
            Initialize();
            IsVisible = IsSupported;
        }

        /// <summary>
        /// Overrides the Initialize method to set the feature's range, step size and initial value.
        /// </summary>
        public override void Initialize()
        {
            if (!_device.GetDisplayControls().CameraHandler.GetContrastStatus(_device.GetDeviceId(), out CameraPropertyValues values) || values == null)
            {
                Log.Information($"Failed to get value for feature Display Camera Contrast while initializing feature definition for camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }
            // Setting the range first means the stored current value is taken against the device's
            // bounds, not 0–100.
            UpdateRange(values.Minimum, values.Maximum, values.SteppingDelta);
            SetValueLocal(values.CurrentValue);
            IsSupported = true;
        }

        /// <summary>
        /// Overrides the Dispose method to clean up resources.
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        /// <summary>
        /// Overrides the GetFeatureValueFromDisplay method to get the feature's current value from the feature device.
        /// </summary>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            if (!_device.GetDisplayControls().CameraHandler.GetContrastStatus(_device.GetDeviceId(), out CameraPropertyValues contrastStatus))
            {
                return false;
            }
            value = contrastStatus.CurrentValue;
            return true;
        }

        /// <summary>
        /// Overrides the SetFeatureValueToDisplay method to set the feature's value on the feature device.
        /// </summary>
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Only a boxed int is accepted; other numeric types return false without contacting
            // the device.
            if (value is int intValue)
            {
                if (IsValidValue(intValue))
                {
                    return _device.GetDisplayControls().CameraHandler.SetContrastStatus(_device.GetDeviceId(), intValue);
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the value of the feature in the local definition and on the device.
        /// </summary>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public override bool SetValue(object newValue)
        {
            // Short-circuit order means a rejected device write leaves the local value unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);

        }

        /// <summary>
        /// Gets the current value of the feature.
        /// </summary>
        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
