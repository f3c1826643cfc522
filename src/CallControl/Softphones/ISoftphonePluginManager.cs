using CallControl.Plugins;
using System;
using System.Collections.Generic;

namespace CallControl.Softphones
{
    /// <summary>
    /// Interface for managing softphone plugins
    /// Handles plugin lifecycle, enable/disable operations, and active device management
    /// </summary>
    public interface ISoftphonePluginManager : IDisposable
    {
        /// <summary>
        /// Sets the specified device as the active device for a plugin
        /// </summary>
        /// <param name="dev">The device to set as active</param>
        /// <param name="pluginGuid">The plugin identifier</param>
        /// <returns>True if the device was successfully set as active, false otherwise</returns>
        bool SetActiveDevice(IDevice dev, Guid pluginGuid);

        /// <summary>
        /// Resets the active device for the specified plugin
        /// </summary>
        /// <param name="pluginGuid">The plugin identifier</param>
        void ResetActiveDevice(Guid pluginGuid);

        /// <summary>
        /// Gets the states of all supported plugins
        /// </summary>
        /// <returns>Collection of plugin states with their enabled and available status</returns>
        ICollection<PluginState> GetSupportedPluginsStates();

        /// <summary>
        /// Gets a plugin by its unique identifier
        /// </summary>
        /// <param name="pluginGuid">The plugin identifier</param>
        /// <returns>The plugin instance or null if not found</returns>
        IPlugin? GetPlugin(Guid pluginGuid);

        /// <summary>
        /// Gets the list of all loaded plugins
        /// </summary>
        /// <returns>Enumerable collection of all plugins</returns>
        IEnumerable<IPlugin> GetPluginList();

        /// <summary>
        /// Enables or disables the specified plugin
        /// </summary>
        /// <param name="pluginGuid">The plugin identifier</param>
        /// <param name="isEnable">True to enable, false to disable</param>
        /// <returns>True if the operation was successful, false otherwise</returns>
        bool EnablePlugin(Guid pluginGuid, bool isEnable);
    }
}
