using DisplayManagerCore.Defines;
using DisplayManagerCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore
{
    /// <summary>
    /// Keeps one OSDSyncDevice per device ID. All members are static, and every access to the map
    /// holds its lock.
    /// </summary>
    public class OSDSyncManager
    {
        private static readonly Dictionary<string, OSDSyncDevice> _osdSyncDevices = new Dictionary<string, OSDSyncDevice>();

        /// <summary>
        /// Periodic sync never polls these features. RefreshExcludedFeatures reads them on demand
        /// instead.
        /// </summary>
        public static object[] FeaturesExcludeFromOSD =
        {
            FeatureName.HardwareRevision,
            FeatureName.MacAddress,
            FeatureName.FactoryReset,
            FeatureName.PowerMode,
            FeatureName.UsbcConfigurationStatus,
            FeatureName.PortMode,
            FeatureName.AudioPreset,
            FeatureName.HDR,
            FeatureName.DisableDisplayCamera,
            FeatureName.PowerScheduler,
            FeatureName.SchedulerAction,
            FeatureName.SchedulerDays,
            FeatureName.SchedulerTime,
            FeatureName.SchedulerEndDateTime,
            FeatureName.SchedulerOccurrence,
            FeatureName.AINoiseCancellation,
            FeatureName.ConferencingMode,
            FeatureName.ITAdminDisableDisplayCamera,
            FeatureName.HotPlugDetection
        };

        /// <summary>
        /// Gets the OSD Sync enable state for all OSDSyncDevice instances in the pool.
        /// </summary>
        public static bool IsEnabled { get; private set; } = false;
        
        /// <summary>
        /// Whether the ValnenexStudio window is currently visible to the user.
        /// Set by the UI — used on resume to skip re-enabling OSD sync when the app is hidden.
        /// </summary>
        public static bool IsValnenexStudioVisible { get; set; } = true;

        /// <summary>
        /// Adds a new OSDSyncDevice to the thread pool.
        /// </summary>
        public static void AddDevice(IFeatureSyncDevice device)
        {
            if (device == null)
            {
                Serilog.Log.Error("Attempted to add a null device to the OSDSync thread pool.");
                return;
            }

            var deviceId = device.GetDeviceId();
            if (string.IsNullOrEmpty(deviceId))
            {
                Serilog.Log.Error("Device ID cannot be null or empty when adding to the OSDSync thread pool.");
                return;
            }

            lock (_osdSyncDevices)
            {
                if (_osdSyncDevices.ContainsKey(deviceId))
                {
                    Serilog.Log.Warning($"OSD device with serial number {deviceId} already exists in the thread pool.");
                    return;
                }

                Serilog.Log.Information($"Adding OSD device with serial number: {deviceId}");
                // Filtered once, when the device is added. Later changes to the exclusion list do
                // not affect devices already in the map.
                var features = device.GetFeatures().Where((f) => !FeaturesExcludeFromOSD.Contains(f)).ToList();
                var osdDevice = new OSDSyncDevice(deviceId, features)
                {
                    CheckFeatureValueChange = device.CheckFeatureValueForUpdate,
                    FeatureValueChanged = device.FeatureValueChanged,
                };

                // Only start the sync thread if OSD sync is currently enabled.
                // AddDevice() is called when devices are first loaded (after a display change),
                // so this ensures the new thread is started in the correct state without waiting
                // for a resume.
                if (IsEnabled)
                {
                    try
                    {
                        osdDevice.Start(LensDisplayManagerConfig.OsdSyncCycleTimeMs);
                    }
                    catch (Exception ex)
                    {
                        // A device whose start failed is disposed and not added, so a later
                        // AddDevice with the same ID can retry.
                        Serilog.Log.Error($"Failed to start OSD device with serial number {deviceId}: {ex.Message}");
                        osdDevice.Dispose();
                        return;
                    }
                }

                // Reached only after a successful start, or while sync is disabled. In that case
                // EnableAll starts the device later.
                _osdSyncDevices.Add(deviceId, osdDevice);
            }
        }

        /// <summary>
        /// Removes an OSDSyncDevice from the thread pool by its PhysicalDeviceID.
        /// </summary>
        public static void RemoveDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                Serilog.Log.Error("Attempted to remove a device with a null or empty ID from the OSDSync thread pool.");
                return;
            }

            lock (_osdSyncDevices)
            {
                if (!_osdSyncDevices.TryGetValue(deviceId, out var device))
                {
                    Serilog.Log.Warning($"Device with serial number {deviceId} not found in the OSDSync thread pool.");
                    return;
                }

                Serilog.Log.Information($"Removing OSD device with serial number: {deviceId}");
                try
                {
                    device.Dispose();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error($"Failed to dispose OSD device with serial number {deviceId}: {ex.Message}");
                }
                // Removed even if Dispose threw, so the ID can be added again.
                _osdSyncDevices.Remove(deviceId);
            }
        }

        /// <summary>
        /// Disables OSD sync for all devices in the thread pool.
        /// </summary>
        public static void DisableAll()
        {
            // Devices stay in the map with stopped timers. EnableAll restarts them.
            lock (_osdSyncDevices)
            {
                IsEnabled = false; // Set the flag globally
                foreach (var device in _osdSyncDevices.Values)
                {
                    device.Stop(); // Stop the timer instead of disabling
                }
            }
        }

        /// <summary>
        /// Enables OSD sync for all devices in the thread pool.
        /// </summary>
        public static void EnableAll()
        {
            // When the window is hidden this returns without touching IsEnabled, so after
            // DisableAll it stays false.
            lock (_osdSyncDevices)
            {
                // Only re-enable if the ValnenexStudio window is actually visible.
                // If the window is hidden (background service), leave the timer stopped
                // to avoid unnecessary sync cycles while the user is not using the app.
                if (!IsValnenexStudioVisible)
                {
                    Serilog.Log.Information("OSD sync not re-enabled — ValnenexStudio window is currently hidden.");
                    return;
                }

                var cycleTime = LensDisplayManagerConfig.OsdSyncCycleTimeMs;
                foreach (var device in _osdSyncDevices.Values)
                {
                    // If one device's Start throws, the remaining devices stay stopped and
                    // IsEnabled is not set.
                    device.Start(cycleTime);
                }
                IsEnabled = true; // Set the flag globally
            }
        }

        /// <summary>
        /// Syncs the specified device immediately (if found).
        /// </summary>
        /// <param name="deviceId">The serial number of the device to sync.</param>
        public static void SyncNow(string deviceId)
        {
            // The refresh runs while holding the map lock, so adds and removals wait for it. A
            // null deviceId throws from TryGetValue.
            lock (_osdSyncDevices)
            {
                if (_osdSyncDevices.TryGetValue(deviceId, out var device))
                {
                    device.RefreshDisplaySettings();
                }
                else
                {
                    Serilog.Log.Warning($"Device with serial number {deviceId} not found in the OSDSync thread pool.");
                }
            }
        }

        /// <summary>
        /// Runs without the map lock. Only FeatureName entries are read. A failure on one feature
        /// is logged and the rest continue.
        /// </summary>
        public static void RefreshExcludedFeatures(IFeatureDevice device, Action<string, DisplaySetting> updateNotification)
        {
            foreach (FeatureName feature in FeaturesExcludeFromOSD.OfType<FeatureName>())
            {
                try
                {
                    var definition = device.GetFeatureDefinition(feature);
                    // Features the device lacks, and reads that fail, are skipped without
                    // notification.
                    if (definition != null && definition.GetFeatureValueFromDisplay(out var newValue))
                    {
                        // Update definition local value
                        definition.SetValueLocal(newValue);

                        // Push updated setting to UI via callback if provided
                        updateNotification?.Invoke(device.GetDeviceId(), DisplaySettingBuilder.CreateSetting(definition));
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error($"Error refreshing excluded feature {feature} on device {device?.GetDeviceId()}: {ex.Message}");
                }
            }
        }
    }
}
