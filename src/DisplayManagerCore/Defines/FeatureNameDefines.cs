/*
 * Converts a FeatureName into its display label and into the VCP function used for it, using a
 * static lookup table.
 */
using DisplayManagerCore.Utils;
using HP.ExternalDisplayControl.Enumerations;
using System.Collections.Generic;

namespace DisplayManagerCore.Defines
{
    public static class FeatureNameDefines
    {

        /// <summary>
        /// Returns an empty string when TryGetDescription finds no description for the feature.
        /// </summary>
        public static string GetFeatureLabel(FeatureName feature)
        {
            if (!feature.TryGetDescription(out var label))
                return string.Empty;
            return label;
        }

        /// <summary>
        /// Features without an entry get the enum's zero value, which callers cannot tell apart
        /// from a feature mapped to that same value.
        /// </summary>
        public static VCPMasterFunction GetVCPMasterFunction(FeatureName feature)
        {
            if (featureToVCPMasterFuntion.ContainsKey(feature))
            {
                return featureToVCPMasterFuntion[feature];
            }
            return default(VCPMasterFunction);
        }

        /// <summary>
        /// Each feature has exactly one function. Features absent here, such as AutoBrightness or
        /// ResolutionAndRefreshRate, fall through to the default in GetVCPMasterFunction.
        /// </summary>
        private static readonly Dictionary<FeatureName, VCPMasterFunction> featureToVCPMasterFuntion = new Dictionary<FeatureName, VCPMasterFunction>
        {
            {FeatureName.Sharpness, VCPMasterFunction.Sharpness },
            {FeatureName.Brightness, VCPMasterFunction.Brightness },
            {FeatureName.Contrast, VCPMasterFunction.Contrast },
            {FeatureName.BlackStretch, VCPMasterFunction.SixAxisCyan },
            {FeatureName.DynamicContrast, VCPMasterFunction.AmbientBrightnessCompensation },
            {FeatureName.InputSource, VCPMasterFunction.InputSource },
            {FeatureName.ColorPreset, VCPMasterFunction.OSD },
            {FeatureName.AutoSwitchInputSource, VCPMasterFunction.LUTOperationMode },
            {FeatureName.HotPlugDetection, VCPMasterFunction.Backlight },
            {FeatureName.PowerMode, VCPMasterFunction.PowerFunction },
            {FeatureName.AINoiseCancellation, VCPMasterFunction.AINoiseCancellation },
            {FeatureName.ResponseTime, VCPMasterFunction.Overdrive },
            {FeatureName.UsbcConfigurationStatus, VCPMasterFunction.PowerRBP },
            {FeatureName.HDR, VCPMasterFunction.MotionBlurReduction },
            {FeatureName.PowerConsumption, VCPMasterFunction.ApplicationPowerMode },
            {FeatureName.PortMode, VCPMasterFunction.PowerDelivery },
            {FeatureName.AutoSleep, VCPMasterFunction.AutoSleep },
            {FeatureName.CustomBlue, VCPMasterFunction.SixAxisRed },
            {FeatureName.CustomGreen, VCPMasterFunction.SixAxisGreen },
            {FeatureName.CustomRed, VCPMasterFunction.SixAxisYellow },
            {FeatureName.AudioPreset, VCPMasterFunction.AudioMute},
            {FeatureName.ConferencingMode, VCPMasterFunction.ConferencingMode},
            {FeatureName.ITAdminDisableDisplayCamera, VCPMasterFunction.PCCanControlPower},
            {FeatureName.DisableDisplayCamera, VCPMasterFunction.DDCCI},
        };
    }
}
