using System;
using System.Collections.Generic;
using Serilog;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Model.Camera;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Enum feature whose possible values are every FOV string in FOVTypeToString, whatever the
    /// device supports. Support comes from IsFOVSupported.
    /// </summary>
    public class DisplayCameraFOV : EnumFeatureDefinition
    {
        private IFeatureDevice _device;

        /// <summary>
        /// Constructor for the DisplayCameraFOV class.
        /// </summary>
        /// <param name="device"></param>
        public DisplayCameraFOV(IFeatureDevice device) : base(CameraFeatureName.CameraFOV, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraFOV))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");
            // Initialize fills the possible values before anything is validated. Support is
            // checked afterwards, so an unsupported camera still has the value list.
            Initialize();
            IsSupported = _device.GetDisplayControls().CameraHandler.IsFOVSupported(_device.GetDeviceId());
            IsVisible = IsSupported;
            if (!IsSupported)
            {
                Log.Information($"Feature Display Camera FOV is not supported on camera: {_device.GetDeviceId()}. Feature will not be visible.");
                return;
            }
            // If the initial read fails, an error is logged but the feature stays visible with no
            // local value stored.
            if (!GetFeatureValueFromDisplay(out object intialValue))
            {
                Log.Error($"Failed to get initial value for Display Camera FOV on camera: {_device.GetDeviceId()}.");
                return;
            }
            // A non-string result becomes null through the as cast.
            SetValueLocal(intialValue as string);
        }

        /// <summary>
        /// Initializes the Display Camera FOV definition.
        /// </summary>
        public override void Initialize()
        {
            _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId());
            var listOfPossibleValue = new List<string>();
            foreach (var possibleValue in CameraFeatureValuesDefines.FOVTypeValues.FOVTypeToString.Values)
            {
                listOfPossibleValue.Add(possibleValue);
            }
            UpdatePossibleValues(listOfPossibleValue);
        }

        /// <summary>
        /// Override the Dispose method to clean up resources.
        /// </summary>
        public override void Dispose()
        {
            _device = null;
            // Cleared so the definition no longer reports support after disposal.
            IsSupported = false;
            base.Dispose();
        }

        /// <summary>
        /// Override the GetFeatureValueFromDisplay method to get the feature's current value from the device.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // On failure the out value is an empty string, not null.
            value = string.Empty;
            if (!_device.GetDisplayControls().CameraHandler.GetFOVValue(_device.GetDeviceId(), out HP.ExternalDisplayControl.Enumerations.FOVType fOVType))
            {
                return false;
            }

            // Name is cast back to CameraFeatureName to pick the mapping for this feature.
            if (!CameraFeatureValuesDefines.GetFOVTypeString((CameraFeatureName)Name, fOVType, out var stringValue))
            {
                return false;
            }
            value = stringValue;
            return true;
        }

        /// <summary>
        /// Override the SetFeatureValueToDisplay method to set the feature's value on the device.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value))
            {
                return false;
            }

            // Validation comes before the cast, so null or non-string input returns false first.
            var stringValue = value as string;
           
            FOVType fovType = CameraFeatureValuesDefines.GetFOVType((CameraFeatureName)Name, stringValue);
            // The returned property values are discarded; only the success flag is passed back.
            return _device.GetDisplayControls().CameraHandler.SetFOVValue(_device.GetDeviceId(), fovType, out CameraPropertyValues values);
        }

        /// <summary>
        /// Overrides the SetValue method to set the feature's value in the local definition and on the device.
        /// </summary>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public override bool SetValue(object newValue)
        {
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        /// <summary>
        /// Overrides the GetValue method to get the feature's value in the local definition.
        /// </summary>
        /// <returns></returns>
        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
