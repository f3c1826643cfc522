using HP.ExternalDisplayControl.Model.OsdItems;
using HP.ExternalDisplayControl.Model.Camera;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using HP.ExternalDisplayControl.Display;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// DisplayCameraWhiteBalance class represents the compound feature for white balance.
    /// It contains two child features: DisplayCameraWhiteBalanceAuto and DisplayCameraWhiteBalanceManual.
    /// </summary>
    public class DisplayCameraWhiteBalance : CompoundFeatureDefinition
    {
        // Device used for camera operations
        private IFeatureDevice _device;

        // Constructor for DisplayCameraWhiteBalance class
        public DisplayCameraWhiteBalance(IFeatureDevice device)
            : base(CameraFeatureName.CameraWhiteBalance, CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalance))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // If the read fails, no child settings are added and the feature is not marked as
            // supported.
            if (!_device.GetDisplayControls().CameraHandler.GetWhiteBalanceStatus(_device.GetDeviceId(), out var whiteBalance) || whiteBalance == null)
            {
                return;
            }

            // Initialize child features
            AddSetting(new DisplayCameraWhiteBalanceAuto(whiteBalance.CurrentValue == 1));
            // One camera value encodes both children: 1 means auto, and anything else is the
            // manual value. For example, with current 1, min 2800 and max 6500, Auto is true and
            // Manual starts at 2800. A manual value of exactly 1 cannot be told apart from auto.
            AddSetting(new DisplayCameraWhiteBalanceManual(whiteBalance.CurrentValue != 1 ? whiteBalance.CurrentValue : whiteBalance.Minimum, whiteBalance.Minimum, whiteBalance.Maximum));
            IsSupported = true;
        }

        // Dispose method to release resources held by DisplayCameraWhiteBalance
        public override void Dispose()
        {
            _device = null;
            IsSupported = false;
            IsInitialized = false;
            base.Dispose();
        }

        // Sets the value for the feature
        public override bool SetValue(object newValue)
        {
            // The device is written before any child changes, so a rejected write leaves both
            // children untouched.
            if (!SetFeatureValueToDisplay(newValue))
            {
                return false;
            }

            if (newValue is List<DisplaySetting> value)
            {
                bool ret = true;
                value.ForEach((newSetting) =>
                {
                    // Children are matched by their display label, not by enum name. Entries whose
                    // names match no child are skipped.
                    var setting = Settings.Find(v => v.Label == newSetting.Name);
                    if (setting != null)
                    {
                        // A failing child does not stop the loop. Later entries are still applied,
                        // and the method then returns false.
                        if (!setting.SetValue(newSetting.Value))
                        {
                            ret = false;
                        }
                    }
                });
                return ret;
            }
            // A value that is not a list still reaches this point after the device step and counts
            // as success.
            return true; // Return true by default even if no child features were set
        }

        // Retrieves the value of the feature
        public override object GetValue()
        {
            List<DisplaySetting> compoundSettings = new List<DisplaySetting>();
            Settings.ForEach((setting) =>
            {
                // Type carries the enum name as a string, and Name carries the display label.
                compoundSettings.Add(new DisplaySetting { Name = setting.Label, Type = setting.Type.ToString(), Value = setting.GetValue() });
            });

            return compoundSettings;
        }

        // Gets the feature value from the display device
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // Get the White Balance status
            if (!_device.GetDisplayControls().CameraHandler.GetWhiteBalanceStatus(_device.GetDeviceId(), out CameraPropertyValues whiteBalance) || whiteBalance == null)
            {
                value = null;
                return false; // Feature not supported or initialization failed
            }

            // Prepare the compound setting list
            List<DisplaySetting> compoundSettings = new List<DisplaySetting>();

            // Applies the same rule as the constructor: a raw value of 1 means auto.
            if (whiteBalance.CurrentValue == 1)
            {
                // Auto is enabled, manual value is taken from the stored manual setting
                var autoFeature = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceAuto);
                compoundSettings.Add(new DisplaySetting
                {
                    Name = autoFeature.Label,
                    Type = autoFeature.Type.ToString(),
                    Value = true
                });

                // The camera reports only the auto marker, so the manual value comes from the
                // cached child setting.
                var manualFeature = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual);
                compoundSettings.Add(new DisplaySetting
                {
                    Name = manualFeature.Label,
                    Type = manualFeature.Type.ToString(),
                    Value = manualFeature.GetValue()
                });
            }
            else
            {
                // Auto is disabled, populate with auto and manual values
                var autoFeature = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceAuto);
                compoundSettings.Add(new DisplaySetting
                {
                    Name = autoFeature.Label,
                    Type = autoFeature.Type.ToString(),
                    Value = false
                });

                var manualFeature = Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual);
                // In manual mode, the raw camera value is itself the manual setting.
                compoundSettings.Add(new DisplaySetting
                {
                    Name = manualFeature.Label,
                    Type = manualFeature.Type.ToString(),
                    Value = whiteBalance.CurrentValue
                });
            }

            value = compoundSettings;
            return true;
        }

        // Sets the feature value to the display device
        public override bool SetFeatureValueToDisplay(object value)
        {
            // Both the validation step and the write step run before SetValue touches any child.
            if (!IsValidValue(value))
            {
                Log.Warning("Invalid value passed to SetFeatureValueToDisplay for DisplayCameraWhiteBalance");
                return false;
            }

            // Handle the compound setting value
            var whiteBalanceValues = value as List<DisplaySetting>;
            // Names must equal the labels from CameraFeatureNameDefines exactly. Any other
            // spelling leaves that setting as null.
            var autoSetting = (value as List<DisplaySetting>)?.FirstOrDefault(s => s.Name == CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceAuto))?.Value;
            var manualSetting = whiteBalanceValues?.FirstOrDefault(s => s.Name == CameraFeatureNameDefines.GetCameraFeatureLabel(CameraFeatureName.CameraWhiteBalanceManual))?.Value;

            // When Auto is present, it takes precedence. The manual entry is used only when Auto
            // is false.
            if (autoSetting is bool isAuto)
            {
                // Auto is written as the value 1, the same marker the read side treats as auto.
                if (isAuto)
                {
                    // If auto is true, set auto mode
                    _device.GetDisplayControls().CameraHandler.SetWhiteBalanceStatus(_device.GetDeviceId(), 1);
                }
                else
                {
                    // If auto is false, set manual balance
                    int manualValue = manualSetting != null && manualSetting is int ? (int)manualSetting : (int)Settings.FirstOrDefault(s => (CameraFeatureName)s.Name == CameraFeatureName.CameraWhiteBalanceManual).GetValue();
                    // If the request carries no int manual value, the cached manual child is used
                    // instead, so turning auto off restores the last manual value.
                    _device.GetDisplayControls().CameraHandler.SetWhiteBalanceStatus(_device.GetDeviceId(), manualValue);
                }
            }
            else if (manualSetting is int manualValue)
            {
                // Only manual value provided, apply it directly
                _device.GetDisplayControls().CameraHandler.SetWhiteBalanceStatus(_device.GetDeviceId(), manualValue);
            }

            Log.Information("Setting white balance auto mode to {IsAuto} and manual value to {ManualValue}", autoSetting, manualSetting);
            return true;
        }
    }
}
