/*
 * Maps each display FeatureName to a lambda that builds the matching feature object, so a caller
 * can turn a feature name, a device and a camera handler into a FeatureDefinition. The table is a
 * static dictionary, filled once when the type is first used and only read afterwards by
 * CreateFeatureDefinition. Each call runs the lambda again, so every request yields a new feature
 * object rather than a shared one. Only the CamerasList entry passes the camera handler on; every
 * other entry ignores it.
 */
using DisplayManagerCore.Defines;
using DisplayManagerCore.DisplayCamera;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore
{
    public class FeatureDefinitionFactory
    {
        /// <summary>
        /// Keys are feature names; each value takes the device (d) and the camera handler (c) and
        /// returns a new feature. Each name can appear only once, because the initializer calls
        /// Add, and a duplicate key would throw while the type initializes. A name without an entry
        /// cannot be created through this factory.
        /// </summary>
        private static readonly Dictionary<FeatureName, Func<IFeatureDevice, IDisplayCamerasHandler, FeatureDefinition>> _featureMap =
           new Dictionary<FeatureName, Func<IFeatureDevice, IDisplayCamerasHandler, FeatureDefinition>>
           {
                { FeatureName.Brightness, (d, c) => new Features.DisplayBrightness(d) },
                { FeatureName.Contrast, (d, c) => new Features.DisplayContrast(d) },
                { FeatureName.Sharpness, (d, c) => new Features.DisplaySharpness(d) },
                { FeatureName.DynamicContrast, (d, c) => new Features.DynamicContrast(d) },
                { FeatureName.BlackStretch, (d, c) => new Features.BlackStretch(d) },
                { FeatureName.InputSource, (d, c) => new Features.InputSource(d) },
                { FeatureName.ColorPreset, (d, c) => new Features.ColorPreset(d) },
                { FeatureName.CustomRGB, (d, c) => new Features.CustomRGB(d) },
                { FeatureName.PowerConsumption, (d, c) => new Features.PowerConsumption(d) },
                { FeatureName.HotPlugDetection, (d, c) => new Features.HotPlugDetection(d) },
                { FeatureName.AutoSwitchInputSource, (d, c) => new Features.AutoSwitchInputSource(d) },
                { FeatureName.PowerMode, (d, c) => new Features.PowerMode(d) },
                { FeatureName.ResolutionAndRefreshRate, (d, c) => new Features.ResolutionAndRefreshRate(d) },
                { FeatureName.ResolutionAndRefreshRateCloud, (d, c) => new Features.ResolutionAndRefreshRateCloud(d) },
                { FeatureName.CamerasList, (d, c) => new Features.CamerasList(d, c) },
                { FeatureName.SystemVolume, (d, c) => new Features.SystemVolume(d) },
                { FeatureName.SystemMute, (d, c) => new Features.SystemMute(d) },
                { FeatureName.AINoiseCancellation, (d, c) => new Features.AINoiseCancellation(d) },
                { FeatureName.HardwareRevision, (d, c) => new Features.HardwareRevision(d) },
                { FeatureName.MacAddress, (d, c) => new Features.MacAddress(d) },
                { FeatureName.ResponseTime, (d, c) => new Features.ResponseTime(d) },
                { FeatureName.AutoSleep, (d, c) => new Features.AutoSleep(d) },
                { FeatureName.FactoryReset, (d, c) => new Features.FactoryReset(d) },
                { FeatureName.UsbcConfigurationStatus, (d, c) => new Features.UsbcConfigurationStatus(d) },
                { FeatureName.AutoBrightness, (d, c) => new Features.AutoBrightness (d) },
                { FeatureName.HDR, (d, c) => new Features.HDR (d) },
                { FeatureName.PortMode, (d, c) => new Features.PortMode (d) },
                { FeatureName.ConferencingMode, (d, c) => new Features.ConferencingMode (d) },
                { FeatureName.AudioPreset, (d, c) => new Features.AudioPreset (d) },
                { FeatureName.PowerScheduler, (d, c) => new Features.PowerScheduler (d) },
                { FeatureName.SchedulerEnable, (d, c) => new Features.SchedulerEnable (d) },
                { FeatureName.PersistentUSBCInputState, (d, c) => new Features.PersistentUSBCInputState (d) },
                { FeatureName.ITAdminDisableDisplayCamera, (d, c) => new Features.ITAdminDisableDisplayCamera (d) },
                { FeatureName.DisableDisplayCamera, (d, c) => new Features.DisableDisplayCamera (d) },
                { FeatureName.DisableDisplaySpeaker, (d, c) => new Features.DisableDisplaySpeaker (d) },
                { FeatureName.BacklightHours, (d, c) => new Features.BacklightHours (d) },
           };

        /// <summary>
        /// Looks up the name and invokes its builder with both arguments. For example,
        /// FeatureName.Brightness yields a new DisplayBrightness bound to the given device, and the
        /// camera handler goes unused.
        /// </summary>
        public static FeatureDefinition CreateFeatureDefinition(IFeatureDevice device, IDisplayCamerasHandler camerasHandler, FeatureName feature)
        {
            if (_featureMap.TryGetValue(feature, out var creator))
            {
                return creator(device, camerasHandler);
            }
            // An unmapped name returns null instead of throwing, so callers must check the result
            // before using it.
            return null;
        }
    }
}
