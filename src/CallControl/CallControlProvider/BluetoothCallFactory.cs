using CallControl;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Factory for creating VoIP calls.
/// Supports both incoming and outgoing VoIP call creation.
/// </summary>
public class BluetoothCallFactory : ICallFactory
{
    private readonly ILogger<BluetoothCallFactory> logger;

    /// <summary>
    /// Initializes a new instance of the BluetoothCallFactory.
    /// </summary>
    /// <param name="loggerFactory">Factory for creating loggers.</param>
    public BluetoothCallFactory(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<BluetoothCallFactory>();
    }

    /// <summary>
    /// Creates an incoming VoIP call.
    /// </summary>
    /// <param name="controller">The device call controller (must be BluetoothDeviceCallController).</param>
    /// <param name="pluginId">The plugin identifier.</param>
    /// <param name="callId">The unique call identifier.</param>
    /// <param name="contactName">The name of the caller.</param>
    /// <param name="contactNumber">The phone number of the caller.</param>
    /// <param name="contactImage">The avatar image URI of the caller.</param>
    /// <param name="callDetails">Additional call details.</param>
    /// <param name="ringtone">The ringtone to play for the incoming call.</param>
    /// <returns>A new VoIP call instance configured for incoming call.</returns>
    /// <exception cref="InvalidOperationException">Thrown when controller is not a BluetoothDeviceCallController.</exception>
    public ICall CreateIncomingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone)
    {
        // Only a BluetoothDeviceCallController can build the call. The contact name, number,
        // image, details and ringtone are not passed on, so the call is built from the plugin id,
        // call id and direction alone.
        if (controller is global::CallControlProvider.CallControllers.BluetoothDeviceCallController bluetoothController)
        {
            return bluetoothController.CreateVoipCall(pluginId, callId, CallType.IncomingCall);
        }

        // A null controller also lands here. GetType() then throws NullReferenceException rather
        // than the InvalidOperationException below.
        logger.LogError("CreateIncomingCall() Expected BluetoothDeviceCallController but got {ControllerType}", controller.GetType().Name);
        throw new InvalidOperationException($"BluetoothCallFactory requires a BluetoothDeviceCallController, but received {controller.GetType().Name}");
    }

    /// <summary>
    /// Creates an outgoing VoIP call.
    /// </summary>
    /// <param name="controller">The device call controller (must be BluetoothDeviceCallController).</param>
    /// <param name="pluginId">The plugin identifier.</param>
    /// <param name="callId">The unique call identifier.</param>
    /// <param name="contactName">The name of the person being called.</param>
    /// <returns>A new VoIP call instance configured for outgoing call.</returns>
    /// <exception cref="InvalidOperationException">Thrown when controller is not a BluetoothDeviceCallController.</exception>
    public ICall CreateOutgoingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName)
    {
        // This is the same check as the incoming path. Only the CallType differs, and contactName
        // is not used.
        if (controller is global::CallControlProvider.CallControllers.BluetoothDeviceCallController bluetoothController)
        {
            return bluetoothController.CreateVoipCall(pluginId, callId, CallType.OutgoingCall);
        }

        logger.LogError("CreateOutgoingCall() Expected BluetoothDeviceCallController but got {ControllerType}", controller.GetType().Name);
        throw new InvalidOperationException($"BluetoothCallFactory requires a BluetoothDeviceCallController, but received {controller.GetType().Name}");
    }
}
