using System.Collections.Generic;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// This class defines the camera feature names and their corresponding labels.
    /// It is used to map the camera feature names to their display labels.
    /// </summary>
    public class CameraFeatureNameDefines
    {
        // This dictionary maps the camera feature names to their display labels.
        // The key is the feature name, and the value is the display label.
        private static readonly Dictionary<CameraFeatureName, string> CameraFeatureNameLabel = new Dictionary<CameraFeatureName, string>
        {
            { CameraFeatureName.CameraBrightness, "Display Camera Brightness" },
            { CameraFeatureName.CameraContrast, "Display Camera Contrast" },
            { CameraFeatureName.CameraBackLightCompensation, "Display Camera Backlight Compensation" },
            { CameraFeatureName.CameraPan, "Display Camera Pan" },
            { CameraFeatureName.CameraSaturation, "Display Camera Saturation" },
            { CameraFeatureName.CameraTilt, "Display Camera Tilt" },
            { CameraFeatureName.CameraWhiteBalance, "Display Camera White Balance" },
            { CameraFeatureName.CameraWhiteBalanceAuto, "Display Camera White Balance Auto" },
            { CameraFeatureName.CameraWhiteBalanceManual, "Display Camera White Balance Manual" },
            { CameraFeatureName.CameraZoom, "Display Camera Zoom" },
            { CameraFeatureName.CameraFaceAE, "Display Camera Face AE" },
            { CameraFeatureName.CameraFOV, "Display Camera FOV" },
            { CameraFeatureName.CameraAIBGBlur, "Display Camera Background Blur" },
            { CameraFeatureName.CameraAIAutoFraming, "Display Camera Auto Framing" },
            { CameraFeatureName.CameraAIHDR, "Display Camera HDR" },
            { CameraFeatureName.CameraAIFaceAE, "Display Camera AI Face AE" },
            { CameraFeatureName.CameraReset, "Display Camera Reset" },
        };

        // This method returns the display label of a camera feature, or an empty string if it has none.
        public static string GetCameraFeatureLabel(CameraFeatureName feature)
        {
            if (CameraFeatureNameLabel.TryGetValue(feature, out var label))
            {
                return label;
            }
            // Any feature without an entry gets an empty label. A new CameraFeatureName member
            // needs a row above, or lookups by label will not find it.
            return string.Empty;
        }

        // This method checks if the provided feature name is a valid camera feature.
        public static bool IsCameraFeature(string featureName)
        { 
            // Matches against the display labels, not the enum names. The string comparison is
            // ordinal and case-sensitive, so "display camera zoom" does not match.
            return CameraFeatureNameLabel.ContainsValue(featureName);
        }

        /// <summary>
        /// The AI feature constructors match each entry as a case-sensitive substring of the device
        /// id. Entries must use the same case and separator as the id fragment.
        /// </summary>
        public static readonly List<string> AICameraVidPids = new List<string>
        {
            "vid_03f0&pid_06b5",
        };
    }
}
