/*
 * Base record for incoming lens messages; its string fields default to empty rather than null when
 * omitted.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record IncomingLensMessage : ILensMessage
{
    public string Type { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public ResponseStatus Status { get; init; }
    public string FrameId { get; init; } = string.Empty;
}
