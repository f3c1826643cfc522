using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.Attributes;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Messaging interface to update device name message
/// </summary>
[CloudToDeviceRequest]
public record UpdateDeviceNameMessage : IncomingLensMessage
{
    /// <summary>
    /// Device name schema
    /// </summary>
    public UpdateDeviceNameMessage() => Payload = new PayloadSchema();

    /// <summary>
    /// Describes the update device name payload schema
    /// </summary>
    public PayloadSchema Payload { get; init; }

    /// <summary>
    /// Rename lens snapshot payload schema
    /// </summary>
    public record PayloadSchema
    {
        /// <summary>
        /// Both fields start as empty strings, so a payload whose fields are never set reads as
        /// empty, not null. The outer constructor likewise keeps Payload non-null by default.
        /// </summary>
        public PayloadSchema()
        {
            DeviceId = string.Empty;
            DeviceName = string.Empty;
        }

        /// <summary>
        /// Device Id
        /// </summary>
        public string DeviceId { get; init; }

        /// <summary>
        /// Name to be set to lens snapshot
        /// </summary>
        public string DeviceName { get; init; }
    }
}
