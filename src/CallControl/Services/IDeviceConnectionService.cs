/*
 * Connects and disconnects plugins and IDevice objects. It also hands out the per-plugin
 * IDeviceCallController and ICallFactory as Result values, which carry an error string on failure.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using CallControl.Utilities;
using System;

namespace CallControl.Services
{
    public interface IDeviceConnectionService
    {
        void ConnectPluginToDevice(Guid pluginId, IDevice device);
        void DisconnectPluginFromDevice(Guid pluginId, IDevice device);
        
        Result<IDeviceCallController, string> GetControllerForPlugin(Guid pluginId);
        Result<ICallFactory, string> GetCallFactoryForPlugin(Guid pluginId);
    }
}
