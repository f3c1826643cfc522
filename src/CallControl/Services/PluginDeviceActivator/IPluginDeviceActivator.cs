using CallControl.Plugins;
using System;

namespace CallControl.Services.PluginDeviceActivator
{
    /// <summary>
    /// Manages device selection and activation logic for plugins.
    /// Handles user-triggered device activation, automatic selection based on commands,
    /// state change reactions, and device cleanup on disconnection.
    /// </summary>
    public interface IPluginDeviceActivator : IDisposable
    {
        /// <summary>
        /// Activates a device for a plugin based on its existing command mapping.
        /// This is triggered when a user explicitly activates a plugin.
        /// </summary>
        /// <param name="pluginGuid">The plugin's GUID</param>
        /// <returns>True if activation was successful, false otherwise</returns>
        bool ActivateDeviceForPlugin(Guid pluginGuid);

        /// <summary>
        /// Finds and activates a default device for a plugin based on its connection type.
        /// This is used when a plugin doesn't have an active device and needs one automatically.
        /// </summary>
        /// <param name="pluginGuid">The plugin's GUID</param>
        /// <param name="connectionType">The connection type to filter devices (USB, Bluetooth, All)</param>
        /// <returns>True if a default device was found and activated, false otherwise</returns>
        bool ActivateDefaultDeviceForPlugin(Guid pluginGuid, SupportedDeviceConnectionType connectionType);

        /// <summary>
        /// Deactivates all plugin devices whose hardware from LCS is disconnected
        /// (checks against current LCS device list).
        /// </summary>
        void DeactivateDisconnectedPluginDevices();

        /// <summary>
        /// Sets default devices for plugins that don't have active devices.
        /// This is useful after device disconnections to assign alternative devices to plugins.
        /// </summary>
        void SetDefaultDeviceForPluginsWithoutActiveDevice();

        /// <summary>
        /// Activates all plugin devices that are selected (have a command)
        /// but are not currently activated.
        /// This is useful after LCS reconnection or when device list is updated.
        /// </summary>
        void ActivateSelectedButInactiveDevicesForAllPlugins();

        /// <summary>
        /// Refreshes active devices for all plugins.
        /// This is useful after device connectivity expanded with new device(s).
        /// </summary>
        void RefreshActiveDeviceForAllPlugins();

        /// <summary>
        /// Updates the plugin's active device mapping by resolving device metadata
        /// and storing it in the plugin command mapper.
        /// Resolution priority: Command-→LCS→System.
        /// </summary>
        /// <param name="pluginGuid">The plugin's GUID</param>
        /// <param name="deviceName">Device name for LCS matching (can be null or empty)</param>
        /// <param name="deviceId">Device ID for LCS matching (can be null or empty)</param>
        /// <param name="devicePath">Device system path for system device matching (can be null or empty)</param>
        /// <param name="devicePid">Device product ID</param>
        void UpdatePluginActiveDevice(Guid pluginGuid, string deviceName, string? deviceId, string? devicePath, uint devicePid);
    }
}
