/*
 * Connects plugins to USB or Bluetooth devices, using the registry to decide when the physical
 * connection is actually made or dropped. On connect, it registers the pair and asks the matching
 * connection manager to connect only when the registry answers Connect. On disconnect, it asks the
 * manager to disconnect only when the registry answers Disconnect. For a given plugin, it finds
 * the registered device and returns that device's controller or the call factory for its
 * connection type. For the Teams plugin it also starts the Teams API on a USB controller and shuts
 * it down on disconnect. Connect and disconnect log their errors and return nothing, so callers
 * get no success signal.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using CallControl.CallControlProvider;
using CallControl.Plugins;
using CallControl.Softphones;
using CallControl.Utilities;

namespace CallControl.Services
{
    /// <summary>
    /// Implementation of IDeviceConnectionService that manages the many-to-many relationship
    /// between devices and plugins, triggering device connect/disconnect only when needed.
    /// </summary>
    public class DeviceConnectionService : IDeviceConnectionService
    {
        private readonly IDeviceConnectionRegistry deviceRegistry;
        /// <summary>
        /// The USB and Bluetooth managers and factories arrive as keyed services from dependency
        /// injection. They are selected by connection type through GetConnectionManagerForType and
        /// GetCallFactoryForType.
        /// </summary>
        private readonly IDeviceConnectionManager usbConnectionManager;
        private readonly IDeviceConnectionManager bluetoothConnectionManager;
        private readonly ICallFactory usbCallFactory;
        private readonly ICallFactory bluetoothCallFactory;
        private readonly ITeamsApi teamsApi;
        private readonly ILogger<DeviceConnectionService> logger;

        public DeviceConnectionService(
            IDeviceConnectionRegistry deviceRegistry,
            [FromKeyedServices(IDeviceConnectionManager.ConnectionType.Usb)] IDeviceConnectionManager usbConnectionManager,
            [FromKeyedServices(IDeviceConnectionManager.ConnectionType.Bluetooth)] IDeviceConnectionManager bluetoothConnectionManager,
            [FromKeyedServices(ICallFactory.FactoryType.Usb)] ICallFactory usbCallFactory,
            [FromKeyedServices(ICallFactory.FactoryType.Bluetooth)] ICallFactory bluetoothCallFactory,
            ITeamsApi teamsApi,
            ILoggerFactory loggerFactory)
        {
            this.deviceRegistry = deviceRegistry;
            this.usbConnectionManager = usbConnectionManager;
            this.bluetoothConnectionManager = bluetoothConnectionManager;
            this.usbCallFactory = usbCallFactory;
            this.bluetoothCallFactory = bluetoothCallFactory;
            this.teamsApi = teamsApi;
            this.logger = loggerFactory.CreateLogger<DeviceConnectionService>();
        }

        public void ConnectPluginToDevice(Guid pluginId, IDevice device)
        {
            try
            {
                // This early return comes before RegisterConnection. Without it, a duplicate
                // connect would reach the None branch below and initialize the Teams API a second
                // time.
                var deviceId = device.GetId();

                // Check if already connected for this plugin
                if (deviceRegistry.IsDeviceRegisteredForPlugin(pluginId, deviceId))
                {
                    logger.LogWarning("ConnectPluginToDevice() Device {DeviceId} was already activated for plugin {PluginId}",
                        deviceId, pluginId);
                    return;
                }

                // Register the plugin-device connection
                var registrationResult = deviceRegistry.RegisterConnection(pluginId, device);
                if (registrationResult.IsFailure)
                {
                    logger.LogError("ConnectPluginToDevice() Device {DeviceId} registry failed: {Error}",
                        deviceId, registrationResult.Error);
                    return;
                }

                // Only establish physical connection if this is the first plugin for this device
                if (registrationResult.Value == DeviceConnectionAction.None)
                {
                    logger.LogWarning("ConnectPluginToDevice() Device {DeviceId} is already active - skip device connection establishing step",
                        deviceId);
                    // Another plugin already connected this device, so no physical connect
                    // happens. The Teams plugin still needs its API set up with the device's
                    // existing controller.
                    InitializeTeamsApiIfNeeded(pluginId, device);
                    return;
                }

                // For Unknown or any other connection type there is no manager. The method then
                // returns, and the registry entry added above stays in place without a physical
                // connection.
                var deviceConnectionManager = GetConnectionManagerForType(device.GetConnectionType());
                if (deviceConnectionManager == null)
                {
                    logger.LogWarning("ConnectPluginToDevice() Cannot find connection manager for device {DeviceId} connection type {ConnectionType}",
                        deviceId, device.GetConnectionType());
                    return;
                }

                logger.LogInformation("ConnectPluginToDevice() Connecting {ConnectionType} device {DeviceId} for plugin {PluginId}",
                    device.GetConnectionType(), deviceId, pluginId);
                // Teams initialization runs after Connect, so the controller it requests from the
                // USB manager is looked up once the device has been connected.
                deviceConnectionManager.Connect(device);
                
                InitializeTeamsApiIfNeeded(pluginId, device);
                logger.LogInformation("ConnectPluginToDevice() Successfully activated device {DeviceId} for plugin {PluginId}",
                    deviceId, pluginId);
            }
            catch (Exception ex)
            {
                // Exceptions from the device, the registry or a manager are logged here and not
                // rethrown.
                logger.LogError(ex, "ConnectPluginToDevice(): Exception while activating device");
            }
        }

        public void DisconnectPluginFromDevice(Guid pluginId, IDevice device)
        {
            try
            {
                var deviceId = device.GetId();

                // This only checks that some plugin uses the device. Whether this particular
                // plugin is registered is left to UnregisterConnection, which fails with "Plugin
                // not registered for this device."
                if (!deviceRegistry.IsDeviceRegistered(deviceId))
                {
                    logger.LogError("DisconnectPluginFromDevice() Device {DeviceId} was not activated", deviceId);
                    return;
                }

                // Unregister the plugin-device connection
                var unregistrationResult = deviceRegistry.UnregisterConnection(pluginId, deviceId);
                if (unregistrationResult.IsFailure)
                {
                    logger.LogError("DisconnectPluginFromDevice() Device {DeviceId} registry failed: {Error}",
                        deviceId, unregistrationResult.Error);
                    return;
                }

                // Only disconnect physically if this was the last plugin
                if (unregistrationResult.Value == DeviceConnectionAction.None)
                {
                    logger.LogWarning("DisconnectPluginFromDevice() Active device {DeviceId} for plugin {PluginId} is being used by other plugins - skip device disconnection step",
                        deviceId, pluginId);
                    // The device stays connected for the other plugins. If the plugin leaving is
                    // Teams, its API is still shut down.
                    ShutdownTeamsApiIfNeeded(pluginId);
                    return;
                }

                // By this point the registry has already dropped the device. If no manager matches
                // its type, the method returns without disconnecting and without shutting down the
                // Teams API.
                var deviceConnectionManager = GetConnectionManagerForType(device.GetConnectionType());
                if (deviceConnectionManager == null)
                {
                    logger.LogWarning("DisconnectPluginFromDevice() Cannot find connection manager for device {DeviceId} connection type {ConnectionType}",
                        deviceId, device.GetConnectionType());
                    return;
                }

                // The Teams API is shut down before the physical disconnect.
                ShutdownTeamsApiIfNeeded(pluginId);
                logger.LogInformation("DisconnectPluginFromDevice() Disconnecting {ConnectionType} device {DeviceId} for plugin {PluginId}",
                    device.GetConnectionType(), deviceId, pluginId);
                deviceConnectionManager.Disconnect(device);
                logger.LogInformation("DisconnectPluginFromDevice() Successfully reset device {DeviceId} for plugin {PluginId}",
                    deviceId, pluginId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "DisconnectPluginFromDevice(): Exception while deactivating device");
            }
        }

        /// <summary>
        /// Resolves the plugin's device, chooses the manager for its connection type, and passes
        /// the manager's GetController result back unchanged.
        /// </summary>
        public Result<IDeviceCallController, string> GetControllerForPlugin(Guid pluginId)
        {
            var (connectionType, deviceId) = ResolvePluginDevice(pluginId);

            // A null id means ResolvePluginDevice could not find a device for this plugin; in that
            // case the connection type is Unknown.
            if (deviceId == null)
            {
                return Result<IDeviceCallController, string>.Failure($"No device connected for plugin {pluginId}");
            }

            var connectionManager = GetConnectionManagerForType(connectionType);
            if (connectionManager == null)
            {
                logger.LogWarning("GetControllerForPlugin() - active device is neither Bluetooth nor USB");
                return Result<IDeviceCallController, string>.Failure($"Unsupported connection type {connectionType}");
            }

            return connectionManager.GetController(deviceId);
        }

        /// <summary>
        /// The factory depends only on the device's connection type, so all devices of one type
        /// share the same factory instance.
        /// </summary>
        public Result<ICallFactory, string> GetCallFactoryForPlugin(Guid pluginId)
        {
            var (connectionType, deviceId) = ResolvePluginDevice(pluginId);

            if (deviceId == null)
            {
                return Result<ICallFactory, string>.Failure($"No device connected for plugin {pluginId}");
            }

            var callFactory = GetCallFactoryForType(connectionType);
            if (callFactory == null)
            {
                return Result<ICallFactory, string>.Failure($"Unsupported connection type {connectionType}");
            }

            return Result<ICallFactory, string>.Success(callFactory);
        }

        /// <summary>
        /// Makes two separately locked registry calls: plugin to device id, then device id to
        /// device. If the device is unregistered between them, the second call fails. Both failure
        /// cases return (Unknown, null), and callers test the id for null.
        /// </summary>
        private (DeviceConnectionType connectionType, string? deviceId) ResolvePluginDevice(Guid pluginId)
        {
            var deviceIdResult = deviceRegistry.GetDeviceIdForPlugin(pluginId);
            if (deviceIdResult.IsFailure)
            {
                logger.LogWarning("ResolvePluginDevice() - cannot find device for plugin {PluginId}: {Error}",
                    pluginId, deviceIdResult.Error);
                return (DeviceConnectionType.Unknown, null);
            }

            var deviceResult = deviceRegistry.GetDevice(deviceIdResult.Value);
            if (deviceResult.IsFailure)
            {
                logger.LogWarning("ResolvePluginDevice() - active device not found: {Error}", deviceResult.Error);
                return (DeviceConnectionType.Unknown, null);
            }

            return (deviceResult.Value.GetConnectionType(), deviceIdResult.Value);
        }

        private IDeviceConnectionManager? GetConnectionManagerForType(DeviceConnectionType connectionType)
        {
            // Only Bluetooth and Usb map to a manager; every other value, including Unknown,
            // yields null.
            return connectionType switch
            {
                DeviceConnectionType.Bluetooth => bluetoothConnectionManager,
                DeviceConnectionType.Usb => usbConnectionManager,
                _ => null
            };
        }

        private ICallFactory? GetCallFactoryForType(DeviceConnectionType connectionType)
        {
            return connectionType switch
            {
                DeviceConnectionType.Bluetooth => bluetoothCallFactory,
                DeviceConnectionType.Usb => usbCallFactory,
                _ => null
            };
        }

        private void InitializeTeamsApiIfNeeded(Guid pluginId, IDevice device)
        {
            // Only the Teams plugin on a USB device initializes the API; Bluetooth devices and
            // other plugins skip it.
            if (pluginId != PluginGuid.TEAMS || device.GetConnectionType() != DeviceConnectionType.Usb)
                return;

            var controllerResult = usbConnectionManager.GetController(device.GetId());
            // If no controller is available, the failure is logged and the Teams API is left
            // uninitialized.
            if (controllerResult.IsFailure)
            {
                logger.LogWarning("InitializeTeamsApiIfNeeded() Cannot get controller for device {DeviceId}: {Error}",
                    device.GetId(), controllerResult.Error);
                return;
            }

            teamsApi.Initialize(controllerResult.Value);
            logger.LogInformation("InitializeTeamsApiIfNeeded() TeamsApi initialized with controller for device {DeviceId}", device.GetId());
        }

        private void ShutdownTeamsApiIfNeeded(Guid pluginId)
        {
            // Unlike initialization, shutdown does not check the connection type, so the Teams
            // plugin shuts the API down on Bluetooth devices as well.
            if (pluginId != PluginGuid.TEAMS)
                return;

            teamsApi.Shutdown();
            logger.LogInformation("ShutdownTeamsApiIfNeeded() TeamsApi shut down for Teams plugin");
        }
    }
}
