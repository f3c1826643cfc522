namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Holds the answer from the bot as to whether to use a snapshot or not as
/// a background image
/// </summary>
public record SnapshotConsentResult : LensClientApiMessage
{
    /// <summary>
    /// The consent result
    /// </summary>
    public bool Consent { get; init; }

    /// <summary>
    /// The frame id which will be used to identify the frame that needs to be sent to the bot
    /// </summary>
    public string FrameId { get; init; } = string.Empty;
}
