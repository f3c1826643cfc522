/*
 * Creates VoipCall objects for a device controller, marking each as an incoming or outgoing call
 * and giving it its own logger made from the injected logger factory.
 */
using CallControl.CallControlProvider;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlProvider;

/// <summary>
/// Factory for creating incoming and outgoing VoIP calls on USB audio devices.
/// </summary>
public class UsbCallFactory : ICallFactory
{
    /// <summary>
    /// Shared by both creation methods, so every call they build gets a newly created logger of
    /// type ILogger&lt;VoipCall&gt;.
    /// </summary>
    private readonly ILoggerFactory loggerFactory;

    public UsbCallFactory(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
    }

    public ICall CreateIncomingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone)
    {
        return new VoipCall(controller, pluginId, callId, contactName, CallType.IncomingCall, this.loggerFactory.CreateLogger<VoipCall>());
    }

    /// <summary>
    /// An outgoing call is built from the identifiers and the contact name only.
    /// </summary>
    public ICall CreateOutgoingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName)
    {
        return new VoipCall(controller, pluginId, callId, contactName, CallType.OutgoingCall, this.loggerFactory.CreateLogger<VoipCall>());
    }
}
