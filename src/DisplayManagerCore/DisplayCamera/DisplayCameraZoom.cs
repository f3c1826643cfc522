/*
 * Exposes camera zoom as an integer feature backed by the device's camera handler. The constructor
 * calls Initialize, which reads the device's zoom limits and current value and marks the feature
 * supported, and visibility then follows support. Writes go to the device first. The cached value
 * changes only after the device accepts the write, and GetValue returns that cached value without
 * querying the device.
 */
using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using HP.ExternalDisplayControl.Display;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraZoom : IntFeatureDefinition
    {
        private IFeatureDevice _device;
        public DisplayCameraZoom(IFeatureDevice device) : base(CameraFeatureName.CameraZoom, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraZoom), 0, 100)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Initialize needs _device, so it must run after the assignment above. Only a
            // successful read sets IsSupported to true.
            Initialize();
            IsVisible = IsSupported;
        }

        public override void Initialize()
        {
            if (!(_device.GetDisplayControls().CameraHandler.GetZoomStatus(_device.GetDeviceId(), out CameraPropertyValues zoomCurrValue)) || (zoomCurrValue == null))
            {
                Log.Information("Failed to get value for feature Display Camera Zoom while initializing feature definition for camera: " + _device.GetDeviceId() + ". Feature will not be visible.");
                return;
            }
            // The 0 to 100 range passed to the base is replaced with the device's own limits and
            // step before the current value is stored.
            UpdateRange(zoomCurrValue.Minimum, zoomCurrValue.Maximum, zoomCurrValue.SteppingDelta);
            SetValueLocal(zoomCurrValue.CurrentValue);
            IsSupported = true;
        }

        public override void Dispose()
        {
            _device = null;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            if (!(_device.GetDisplayControls().CameraHandler.GetZoomStatus(_device.GetDeviceId(), out CameraPropertyValues zoomCurrValue)))
            {
                return false;
            }
            value = zoomCurrValue.CurrentValue;
            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Anything other than a boxed int is rejected without any call to the device.
            if(value is int)
            { 
                int zoomValue = (int)value;
                if (IsValidValue(zoomValue))
                {
                    return _device.GetDisplayControls().CameraHandler.SetZoomStatus(_device.GetDeviceId(), zoomValue);
                }
            }
            return false;
        }

        public override bool SetValue(object newValue)
        {
            // The && short-circuits, so a failed device write leaves the cached value unchanged.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
