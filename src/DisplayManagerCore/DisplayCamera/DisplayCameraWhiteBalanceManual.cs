using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using HP.ExternalDisplayControl.Display;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraWhiteBalanceManual class represents the manual white balance feature of the camera.
    /// It inherits from IntFeatureDefinition and provides methods to get and set the manual white balance value.
    /// </summary>
    public class DisplayCameraWhiteBalanceManual : IntFeatureDefinition
    {
        // Constructor for DisplayCameraWhiteBalanceManual class
        public DisplayCameraWhiteBalanceManual(int value, int minValue, int maxValue) 
            : base(CameraFeatureName.CameraWhiteBalanceManual, 
                   CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceManual), 
                   minValue, 
                   maxValue)
        {
            // The range comes from the constructor arguments, which the parent takes from the
            // camera.
            Initialize();
            SetValueLocal(value);
            IsVisible = IsSupported;
        }

        // Dispose method to release resources held by DisplayCameraWhiteBalanceManual
        public override void Dispose()
        {
            IsSupported = false;
            base.Dispose();
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // This child never reads from the camera. The parent reads the shared value and fills
            // this one in.
            value = null;
            return false;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Writes never reach the camera from here. The parent sends the combined auto/manual
            // value instead.
            return false;
        }

        // Sets the value for the feature
        public override bool SetValue(object newValue)
        {
            // Only the cached value changes. The parent is responsible for the device write.
            return SetValueLocal(newValue);
        }

        // Retrieves the value of the feature
        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
