/*
 * Tracks which device each plugin is connected to, keyed by device id string.
 * GetPluginCountForDevice shows that several plugins can share one device. Register and unregister
 * return a Result that holds either a DeviceConnectionAction or an error string.
 */
using CallControl.Plugins;
using CallControl.Utilities;
using System;
using System.Collections.Generic;

namespace CallControl.Services
{
    public interface IDeviceConnectionRegistry
    {
        Result<DeviceConnectionAction, string> RegisterConnection(Guid pluginId, IDevice device);
        Result<DeviceConnectionAction, string> UnregisterConnection(Guid pluginId, string deviceId);
        bool IsDeviceRegisteredForPlugin(Guid pluginId, string deviceId);
        bool IsDeviceRegistered(string deviceId);
        Result<string, string> GetDeviceIdForPlugin(Guid pluginId);
        Result<IDevice, string> GetDevice(string deviceId);
        IReadOnlyList<IDevice> GetAllDevices();
        int GetPluginCountForDevice(string deviceId);
    }
}
