using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using System.Linq;
using HP.ExternalDisplayControl.Display;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraFaceAE class represents the Face AE feature for the display camera.
    /// It implements methods to get and set the Face AE status.
    /// </summary>
    public class DisplayCameraFaceAE : BoolFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for DisplayCameraFaceAE class
        public DisplayCameraFaceAE(IFeatureDevice device) 
            : base(CameraFeatureName.CameraFaceAE, 
                  CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFaceAE), 
                  true)
        {
            // Unlike the AI toggles, this feature passes true as the base default.
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            Initialize();
            // Support comes from a dedicated capability query rather than from a successful read.
            // A supported camera can therefore still fail the value read below.
            IsSupported = _device.GetDisplayControls().CameraHandler.GetFaceAESupportStatus(_device.GetDeviceId());
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information("Failed to get value for feature Display Camera Face AE while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }

            if (!GetFeatureValueFromDisplay(out object value))
            {
                Log.Error("Failed to get initial value for Display Camera Face AE on camera: " + _device.GetDeviceId() + ".");
                return;
            }

            SetValueLocal(value);
        }

        // Dispose method to release resources held by DisplayCameraFaceAE
        public override void Dispose()
        {
            _device = null;
            // Clearing support means a disposed instance reports itself as unsupported.
            IsSupported = false;
            base.Dispose();
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // The out value is set before any early return, so callers always receive a defined
            // value, even on failure.
            value = DefaultValue;
            if (_device == null)
            {
                Log.Warning("GetFeatureValueFromDisplay called on a disposed DisplayCameraFaceAE instance.");
                return false;
            }
            bool isAutoFramingEnabled;

            bool ret = (_device.GetDisplayControls().CameraHandler.GetFaceAEStatus(_device.GetDeviceId(), out isAutoFramingEnabled));
            // The value is copied even when the call fails, so callers must check the return value
            // before trusting it.
            value = isAutoFramingEnabled;

            if (!ret)
            {
                Log.Warning("GetFaceAEStatus returned failure for device: " + _device.GetDeviceId());
            }

            return ret;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            // The null check turns any call after Dispose into a logged false instead of an
            // exception.
            if (_device == null)
            {
                Log.Warning("SetFeatureValueToDisplay called on a disposed DisplayCameraFaceAE instance.");
                return false;
            }
            if (value is bool)
            {
                bool isAutoFramingEnabled = (bool)value;
                bool isAFAutoEnabled = !isAutoFramingEnabled;

                return _device.GetDisplayControls().CameraHandler.SetFaceAEStatus(_device.GetDeviceId(), isAFAutoEnabled);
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
