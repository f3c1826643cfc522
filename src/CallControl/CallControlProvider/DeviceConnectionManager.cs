using CallControl.Plugins;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Manages connections to Bluetooth call devices.
/// </summary>
public class BluetoothDeviceConnectionManager : IDeviceConnectionManager
{
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<BluetoothDeviceConnectionManager> logger;
    /// <summary>
    /// At most one device is connected at a time. This field and connectedDeviceId are set and
    /// cleared together, always under lockObject.
    /// </summary>
    private global::CallControlProvider.CallControllers.BluetoothDeviceCallController? callController;
    private string? connectedDeviceId;
    private readonly object lockObject = new();

    /// <summary>
    /// Initializes a new instance of the BluetoothDeviceConnectionManager.
    /// </summary>
    /// <param name="loggerFactory">Factory for creating loggers.</param>
    public BluetoothDeviceConnectionManager(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        this.logger = loggerFactory.CreateLogger<BluetoothDeviceConnectionManager>();
    }

    /// <summary>
    /// Connects to a Bluetooth call device.
    /// </summary>
    /// <param name="device">The device to connect to.</param>
    /// <returns>Success with call controller or failure with error message if connection fails.</returns>
    public Result<IDeviceCallController, string> Connect(IDevice device)
    {
        lock (lockObject)
        {
            var deviceId = device.GetId();

            // Connecting the same id again returns the existing controller instead of building a
            // second one.
            if (callController != null && connectedDeviceId == deviceId)
            {
                logger.LogWarning("Connect() Bluetooth device {DeviceId} is already connected", deviceId);
                return Result<IDeviceCallController, string>.Success(callController);
            }

            // Connecting a different device first tears down the current one, so the old
            // controller is released before the new one exists.
            if (callController != null)
            {
                logger.LogWarning("Connect() Disconnecting existing Bluetooth device {DeviceId} before connecting new device",
                    connectedDeviceId);
                DisconnectInternal();
            }

            // Create and initialize the real controller
            var newController = new global::CallControlProvider.CallControllers.BluetoothDeviceCallController(loggerFactory);
            // The fields are assigned only after this call returns. If it throws, the exception
            // leaves Connect without producing a Failure result, and the manager holds no
            // controller, because any previous one is already disconnected.
            newController.ConnectToController(device);

            callController = newController;
            connectedDeviceId = deviceId;

            logger.LogInformation("Connect() Bluetooth device {DeviceId} connected successfully", deviceId);
            return Result<IDeviceCallController, string>.Success(newController);
        }
    }

    /// <summary>
    /// Disconnects from a Bluetooth call device.
    /// </summary>
    /// <param name="device">The device to disconnect from.</param>
    public void Disconnect(IDevice device)
    {
        lock (lockObject)
        {
            var deviceId = device.GetId();

            // An id that is not the current device is a logged no-op, so a stale id cannot tear
            // down another device's controller.
            if (callController == null || connectedDeviceId != deviceId)
            {
                logger.LogWarning("Disconnect() Bluetooth device {DeviceId} is not connected", deviceId);
                return;
            }

            DisconnectInternal();
            logger.LogInformation("Disconnect() Bluetooth device {DeviceId} disconnected successfully", deviceId);
        }
    }

    /// <summary>
    /// Gets the call controller for a specific device.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    /// <returns>Success with call controller or failure with error message if not found.</returns>
    public Result<IDeviceCallController, string> GetController(string deviceId)
    {
        lock (lockObject)
        {
            if (connectedDeviceId == deviceId && callController != null)
            {
                return Result<IDeviceCallController, string>.Success(callController);
            }
            return Result<IDeviceCallController, string>.Failure($"Bluetooth device {deviceId} is not connected");
        }
    }

    /// <summary>
    /// Checks if a device is currently connected.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    /// <returns>True if the device is connected, false otherwise.</returns>
    public bool IsConnected(string deviceId)
    {
        lock (lockObject)
        {
            return connectedDeviceId == deviceId && callController != null;
        }
    }

    /// <summary>
    /// Callers must hold lockObject. The controller is disconnected before it is disposed, and
    /// clearing both fields makes IsConnected and GetController report false afterwards.
    /// </summary>
    private void DisconnectInternal()
    {
        callController?.DisconnectController();
        callController?.Dispose();
        callController = null;
        connectedDeviceId = null;
    }

}
