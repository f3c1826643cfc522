using CallControl.Plugins;
using CallControlProvider.CallControllers;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Manages the lifecycle of USB audio device connections. Establishes and tears down connections
/// through the CallControl SDK and tracks active connections by device identifier.
/// </summary>
public class UsbDeviceConnectionManager : IDeviceConnectionManager
{
    /// <summary>
    /// Keys come from IDevice.GetId() and use the default ordinal comparer, so IDs that differ only
    /// in case are separate entries. A null ID throws.
    /// </summary>
    private readonly Dictionary<string, UsbDeviceCallController> controllers = [];
    private readonly object lockObject = new();
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<UsbDeviceConnectionManager> logger;

    public UsbDeviceConnectionManager(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        this.logger = loggerFactory.CreateLogger<UsbDeviceConnectionManager>();
    }

    /// <summary>
    /// Establishes a connection to the specified USB audio device through the CallControl SDK
    /// and creates a call controller for it.
    /// </summary>
    /// <param name="device">The device to connect to.</param>
    /// <returns>A success containing the device call controller.</returns>
    public Utilities.Result<IDeviceCallController, string> Connect(IDevice device)
    {
        // One lock serialises every operation, so a slow SDK connect blocks Disconnect,
        // GetController and IsConnected for all devices.
        lock (this.lockObject)
        {
            var deviceId = device.GetId();

            // A repeated Connect is idempotent. It returns the existing controller as a success
            // rather than creating a second SDK connection.
            if (this.controllers.TryGetValue(deviceId, out var existingController))
            {
                this.logger.LogWarning("Connect() Device {DeviceId} is already connected", deviceId);
                return Utilities.Result<IDeviceCallController, string>.Success(existingController);
            }

            var controller = new UsbDeviceCallController(this.loggerFactory);
            // The controller is registered only after ConnectToController returns, so if
            // connecting throws, no entry is added and a later Connect tries again.
            controller.ConnectToController(device);

            this.controllers[deviceId] = controller;
            this.logger.LogInformation("Connect() USB device {DeviceId} connected successfully (total connected: {Count})", deviceId, this.controllers.Count);

            return Utilities.Result<IDeviceCallController, string>.Success(controller);
        }
    }

    /// <summary>
    /// Disconnects from the specified USB audio device and disposes its call controller.
    /// </summary>
    /// <param name="device">The device to disconnect from.</param>
    public void Disconnect(IDevice device)
    {
        lock (this.lockObject)
        {
            var deviceId = device.GetId();

            // Disconnecting an unknown device does nothing beyond logging a warning.
            if (!this.controllers.TryGetValue(deviceId, out var controller))
            {
                this.logger.LogWarning("Disconnect() Device {DeviceId} is not connected", deviceId);
                return;
            }

            // The SDK disconnect runs before Dispose, and removal comes last. If either call
            // throws, the entry stays in the map and IsConnected keeps returning true.
            controller.DisconnectController();
            controller.Dispose();
            this.controllers.Remove(deviceId);
            this.logger.LogInformation("Disconnect() USB device {DeviceId} disconnected successfully (remaining: {Count})", deviceId, this.controllers.Count);
        }
    }

    /// <summary>
    /// Retrieves the call controller for a connected device by its identifier.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device.</param>
    /// <returns>The device call controller on success; an error message on failure.</returns>
    public Utilities.Result<IDeviceCallController, string> GetController(string deviceId)
    {
        lock (this.lockObject)
        {
            if (this.controllers.TryGetValue(deviceId, out var controller))
            {
                return Utilities.Result<IDeviceCallController, string>.Success(controller);
            }

            return Utilities.Result<IDeviceCallController, string>.Failure($"Device {deviceId} is not connected");
        }
    }

    /// <summary>
    /// Determines whether a device with the specified identifier is currently connected.
    /// </summary>
    /// <param name="deviceId">The unique identifier of the device to check.</param>
    /// <returns>true if the device is connected; otherwise, false.</returns>
    public bool IsConnected(string deviceId)
    {
        lock (this.lockObject)
        {
            return this.controllers.ContainsKey(deviceId);
        }
    }
}
