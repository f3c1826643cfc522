/*
 * Maps each supported camera feature to a constructor for its feature definition and builds one on
 * request. DisplayCamera calls CreateFeatureDefinition once per feature while it is being built,
 * and it keeps only non-null results. For the definitions shown, the constructor queries the
 * camera right away, so each call can touch the hardware.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Factory class to create instances of FeatureDefinition based on the specified CameraFeatureName.
    /// </summary>
    public class DisplayCameraFeatureFactory
    {
        /// <summary>
        /// A static table shared by every camera. Each lambda builds a new definition bound to the
        /// given device, so no two cameras share a definition instance. A feature left out of this
        /// table is never created.
        /// </summary>
        private static readonly Dictionary<CameraFeatureName, Func<IFeatureDevice, FeatureDefinition>> _featureMap =
            new Dictionary<CameraFeatureName, Func<IFeatureDevice, FeatureDefinition>>()
            {
                { CameraFeatureName.CameraBrightness, device => new DisplayCameraBrightness(device) },
                { CameraFeatureName.CameraContrast, device => new DisplayCameraContrast(device) },
                { CameraFeatureName.CameraBackLightCompensation, device => new DisplayCameraBackLightCompensation(device) },
                { CameraFeatureName.CameraPan, device => new DisplayCameraPan(device) },
                { CameraFeatureName.CameraSaturation, device => new DisplayCameraSaturation(device) },
                { CameraFeatureName.CameraTilt, device => new DisplayCameraTilt(device) },
                { CameraFeatureName.CameraWhiteBalance, device => new DisplayCameraWhiteBalance(device) },
                { CameraFeatureName.CameraZoom, device => new DisplayCameraZoom(device) },
                { CameraFeatureName.CameraFaceAE, device => new DisplayCameraFaceAE(device) },
                { CameraFeatureName.CameraFOV, device => new DisplayCameraFOV(device) },
                { CameraFeatureName.CameraAIBGBlur, device => new DisplayCameraAIBGBlur(device) },
                { CameraFeatureName.CameraAIAutoFraming, device => new DisplayCameraAIAutoFraming(device) },
                { CameraFeatureName.CameraAIHDR, device => new DisplayCameraAIHDR(device) },
                { CameraFeatureName.CameraAIFaceAE, device => new DisplayCameraAIFaceAE(device) },
                { CameraFeatureName.CameraReset, device => new CameraReset(device) }
            };

        /// <summary>
        /// Creates an instance of FeatureDefinition based on the specified CameraFeatureName.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="feature"></param>
        /// <returns>The feature definition, or null if the feature is not supported.</returns>
        public static FeatureDefinition CreateFeatureDefinition(IFeatureDevice device, CameraFeatureName feature)
        {
            // TryGetValue decides the outcome: a mapped feature runs its constructor lambda, and
            // an unmapped one goes to the null return.
            if (_featureMap.TryGetValue(feature, out var createFeature))
            {
                return createFeature(device);
            }
            // Null here covers values such as CameraFeatureName.Unknown. DisplayCamera skips a
            // null result, so the feature is left out of its dictionaries.
            return null;
        }
    }
}
