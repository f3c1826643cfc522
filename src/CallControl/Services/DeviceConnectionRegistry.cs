/*
 * Tracks which plugins use which devices, so a physical device is connected only for its first
 * plugin and disconnected only after its last. It keeps two pieces of state: a map from device id
 * to the list of plugin ids using it, and a list of the device objects themselves.
 * RegisterConnection returns Connect only when a device id gets its first plugin, and
 * UnregisterConnection returns Disconnect only when it loses its last one; every other success
 * returns None. The caller acts on that action. Every access to both collections happens under one
 * lock, so the map and the device list always change together. Errors come back as failed Results
 * with a message instead of exceptions.
 */
using Microsoft.Extensions.Logging;
using CallControl.Plugins;
using CallControl.Utilities;
using System.Collections.Concurrent;

namespace CallControl.Services
{
    /// <summary>
    /// Implementation of IDeviceConnectionRegistry that manages the many-to-many registry between devices and plugins.
    /// </summary>
    public class DeviceConnectionRegistry : IDeviceConnectionRegistry
    {
        private readonly ILogger<DeviceConnectionRegistry> logger;
        /// <summary>
        /// The inner lists are plain List&lt;Guid&gt;, so they are protected only by lockObject,
        /// not by the dictionary's own thread safety. The check in RegisterConnection keeps each
        /// plugin id at most once per device.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Guid>> deviceIdToPluginIds = new();
        /// <summary>
        /// A device object is added only when its id gets its first plugin. If a later registration
        /// passes a different IDevice with the same id, the object stored first is the one kept.
        /// </summary>
        private readonly List<IDevice> activeDevices = new();
        /// <summary>
        /// Guards deviceIdToPluginIds, every list inside it, and activeDevices.
        /// </summary>
        private readonly object lockObject = new();

        public DeviceConnectionRegistry(ILoggerFactory loggerFactory)
        {
            this.logger = loggerFactory.CreateLogger<DeviceConnectionRegistry>();
        }

        /// <summary>
        /// Example: plugin A registers device "X" with no entry yet, so the entry becomes [A], the
        /// device is stored, and the result is Connect. Plugin B then registers "X", giving [A, B]
        /// and None. A registering "X" again also gives None, with a warning.
        /// </summary>
        public Result<DeviceConnectionAction, string> RegisterConnection(Guid pluginId, IDevice device)
        {
            var deviceId = device.GetId();

            // Ids are checked before taking the lock, so an empty id never becomes a key.
            if (string.IsNullOrEmpty(deviceId))
            {
                logger.LogError("Cannot register device - device id is null or empty (plugin {PluginId})", pluginId);
                return Result<DeviceConnectionAction, string>.Failure("Device id is null or empty.");
            }

            lock (lockObject)
            {
                // A repeat registration is reported as success with None rather than as a failure,
                // so calling it twice has the same effect as calling it once.
                if (deviceIdToPluginIds.ContainsKey(deviceId) && deviceIdToPluginIds[deviceId].Contains(pluginId))
                {
                    logger.LogWarning("Device {DeviceId} is already registered for plugin {PluginId}", deviceId, pluginId);
                    return Result<DeviceConnectionAction, string>.Success(DeviceConnectionAction.None);
                }

                if (deviceIdToPluginIds.ContainsKey(deviceId))
                {
                    deviceIdToPluginIds[deviceId].Add(pluginId);
                    logger.LogInformation("Added plugin {PluginId} to existing device {DeviceId} (plugin count: {Count})", 
                        pluginId, deviceId, deviceIdToPluginIds[deviceId].Count);
                    return Result<DeviceConnectionAction, string>.Success(DeviceConnectionAction.None);
                }

                // First plugin for this device
                deviceIdToPluginIds[deviceId] = new List<Guid> { pluginId };
                // The device is stored in the same locked step as its first map entry, so
                // GetDevice and GetAllDevices can see it as soon as Connect is returned.
                activeDevices.Add(device);
                logger.LogInformation("Registered new device {DeviceId} for plugin {PluginId}", deviceId, pluginId);
                
                return Result<DeviceConnectionAction, string>.Success(DeviceConnectionAction.Connect);
            }
        }

        /// <summary>
        /// Example: with "X" mapped to [A, B], removing A leaves [B] and returns None. Removing B
        /// then empties the list, so the entry and the stored device are both dropped and the
        /// result is Disconnect. An unknown device id, or a plugin not in the list, gives a failed
        /// Result.
        /// </summary>
        public Result<DeviceConnectionAction, string> UnregisterConnection(Guid pluginId, string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                logger.LogError("Cannot unregister device - device id is null or empty (plugin {PluginId})", pluginId);
                return Result<DeviceConnectionAction, string>.Failure("Device id is null or empty.");
            }

            lock (lockObject)
            {
                if (!deviceIdToPluginIds.ContainsKey(deviceId))
                {
                    logger.LogError("Cannot unregister device {DeviceId} - device not found", deviceId);
                    return Result<DeviceConnectionAction, string>.Failure("Device not found.");
                }

                // List.Remove returns false when the plugin is absent, and that is what triggers
                // this failure.
                if (!deviceIdToPluginIds[deviceId].Remove(pluginId))
                {
                    logger.LogError("Cannot unregister device {DeviceId} for plugin {PluginId} - plugin not registered for this device", 
                        deviceId, pluginId);
                    return Result<DeviceConnectionAction, string>.Failure("Plugin not registered for this device.");
                }

                // If no more plugins are registered, remove the device entirely
                if (deviceIdToPluginIds[deviceId].Count == 0)
                {
                    // Dropping the emptied entry keeps IsDeviceRegistered, GetDeviceIdForPlugin
                    // and GetPluginCountForDevice from seeing a device with no plugins.
                    deviceIdToPluginIds.TryRemove(deviceId, out _);
                    // The stored device is found by comparing each object's GetId with the id
                    // passed in.
                    var device = activeDevices.FirstOrDefault(d => d.GetId() == deviceId);
                    if (device != null)
                    {
                        activeDevices.Remove(device);
                    }
                    logger.LogInformation("Unregistered last plugin {PluginId} from device {DeviceId} - device disconnection needed", 
                        pluginId, deviceId);
                    return Result<DeviceConnectionAction, string>.Success(DeviceConnectionAction.Disconnect);
                }

                logger.LogInformation("Unregistered plugin {PluginId} from device {DeviceId} (remaining plugins: {Count})", 
                    pluginId, deviceId, deviceIdToPluginIds[deviceId].Count);
                return Result<DeviceConnectionAction, string>.Success(DeviceConnectionAction.None);
            }
        }

        public bool IsDeviceRegisteredForPlugin(Guid pluginId, string deviceId)
        {
            lock (lockObject)
            {
                if (string.IsNullOrEmpty(deviceId))
                    return false;

                return deviceIdToPluginIds.ContainsKey(deviceId) && 
                       deviceIdToPluginIds[deviceId].Contains(pluginId);
            }
        }

        /// <summary>
        /// Unregister removes emptied entries, but the count check also treats any empty list as
        /// not registered.
        /// </summary>
        public bool IsDeviceRegistered(string deviceId)
        {
            lock (lockObject)
            {
                if (string.IsNullOrEmpty(deviceId))
                    return false;

                return deviceIdToPluginIds.ContainsKey(deviceId) && 
                       deviceIdToPluginIds[deviceId].Count > 0;
            }
        }

        /// <summary>
        /// Scans every device entry and returns the first one whose list contains the plugin. If
        /// the plugin is registered on several devices, which id comes back depends on the
        /// dictionary's enumeration order, and that order is not specified.
        /// </summary>
        public Result<string, string> GetDeviceIdForPlugin(Guid pluginId)
        {
            lock (lockObject)
            {
                foreach (var (deviceId, pluginIds) in deviceIdToPluginIds)
                {
                    if (pluginIds.Contains(pluginId))
                        return Result<string, string>.Success(deviceId);
                }

                return Result<string, string>.Failure("Device id not found for plugin.");
            }
        }

        public Result<IDevice, string> GetDevice(string deviceId)
        {
            lock (lockObject)
            {
                if (string.IsNullOrEmpty(deviceId))
                    return Result<IDevice, string>.Failure("Device id is null or empty.");

                // The lookup is a linear search by GetId over the stored devices.
                var device = activeDevices.FirstOrDefault(d => d.GetId() == deviceId);
                return device == null
                    ? Result<IDevice, string>.Failure("Device not found.")
                    : Result<IDevice, string>.Success(device);
            }
        }

        public IReadOnlyList<IDevice> GetAllDevices()
        {
            lock (lockObject)
            {
                // Returns a copy taken under the lock, so callers can enumerate it without the
                // lock, and later registrations do not change it.
                return activeDevices.ToList().AsReadOnly();
            }
        }

        public int GetPluginCountForDevice(string deviceId)
        {
            lock (lockObject)
            {
                if (string.IsNullOrEmpty(deviceId))
                    return 0;

                // Unknown or empty ids count as 0 plugins.
                return deviceIdToPluginIds.TryGetValue(deviceId, out var plugins) ? plugins.Count : 0;
            }
        }
    }
}
