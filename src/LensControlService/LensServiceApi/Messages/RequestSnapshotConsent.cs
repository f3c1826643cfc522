namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Represents a request to be able to use a snapshot from the webcam as a background image
/// </summary>
public record RequestSnapshotConsent : LensClientApiMessage
{
    /// <summary>
    /// The frame id which will be used to identify the frame which needs to be sent to the bot
    /// </summary>
    public string FrameId { get; init; } = string.Empty;
}
