/*
 * Camera auto white balance flag that lives only in memory: the display read and write overrides
 * report failure, and SetValue and GetValue go straight to the base class's local value store. The
 * constructor seeds that store from the caller's flag after Initialize, then shows the feature
 * only if it is supported.
 */
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl;
using Newtonsoft.Json;
using System.ComponentModel.Design;
using HP.ExternalDisplayControl.Display_Camera;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCameraWhiteBalanceAuto : BoolFeatureDefinition
    {
        public DisplayCameraWhiteBalanceAuto(bool isAuto) : base(CameraFeatureName.CameraWhiteBalanceAuto, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceAuto), false)
        {
            Initialize();
            // need set local, since SetValue may not be called after during init
            SetValueLocal(isAuto);
            IsVisible = IsSupported;
        }
        public override void Dispose()
        {
            // Cleared before the base Dispose so the feature reports itself as unsupported during
            // and after teardown.
            IsSupported = false; 
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            // Returning false with a null value tells callers that nothing can be read from
            // hardware. The real value comes from GetValue.
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            return false;
        }

        public override bool SetValue(object newValue)
        {
            return SetValueLocal(newValue);
        }
        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
