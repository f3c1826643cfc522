using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.Attributes;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Messaging interface to Upload snapshot
/// </summary>
[CloudToDeviceRequest]
public record UploadSnapshotMessage : IncomingLensMessage
{
    /// <summary>
    /// Payload
    /// </summary>
    public PayloadSchema Payload { get; init; }

    /// <summary>
    /// Describes the upload snapshot payload schema
    /// </summary>
    public record PayloadSchema
    {
        /// <summary>
        /// Describes the device Id
        /// </summary>
        public string DeviceId { get; init; }
        
        /// <summary>
        /// Describes if the snapshot is to be uploaded with a Presenter Tracking session
        /// </summary>
        public bool PresenterTracking { get; init; }
        
    }
}
