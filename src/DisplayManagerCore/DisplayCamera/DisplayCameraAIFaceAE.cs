using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using HP.ExternalDisplayControl.Control;
using System;
using System.Linq;
using HP.ExternalDisplayControl.Display;
using Serilog;



namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraAIFaceAE class represents the Face AE feature for the display camera.
    /// It implements methods to get and set the Face AE status.
    /// </summary>
    public class DisplayCameraAIFaceAE : BoolFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for DisplayCameraAIFaceAE class
        public DisplayCameraAIFaceAE(IFeatureDevice device) 
            : base(CameraFeatureName.CameraAIFaceAE,
                  CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraAIFaceAE),
                  false)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Support comes only from the device id matching a listed vid/pid. The camera is not
            // queried for this.
            IsSupported = CameraFeatureNameDefines.AICameraVidPids.Any(vid_pid => _device.GetDeviceId().Contains(vid_pid));
            // A feature that fails the id check is also hidden, so the UI never shows an
            // unsupported toggle.
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information("Feature Display Camera AI Face AE is not supported on camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }

            // If the initial read fails, the feature stays supported and visible. The local value
            // keeps the default given to the base constructor (false).
            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error("Failed to get initial value for Display Camera AI Face AE on camera: " + _device.GetDeviceId() + ".");
                return;
            }

            SetValueLocal(value);
        }

        // Dispose method to release resources held by DisplayCameraAIFaceAE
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
            _device.GetDisplayControls().CameraHandler.GetAICameraFaceAEStatus(_device.GetDeviceId(), out bool faceAEStatus);
            value = faceAEStatus;
            return true;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            if(value is bool)
            {
                bool faceAEEnabled = (bool)value;
                if (!IsValidValue(faceAEEnabled))
                {
                    return false;
                }

                return _device.GetDisplayControls().CameraHandler.SetAICameraFaceAEStatus(_device.GetDeviceId(), faceAEEnabled);
            }
            return false;
        }

        // Sets the value for the feature
        public override bool SetValue(object newValue)
        {
            // The device is written first. The local value changes only if the device accepts the
            // write, so a rejected write leaves the cached value unchanged.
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
