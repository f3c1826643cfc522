/*
 * Event asking for consent to a snapshot of the frame named by FrameId.
 */
namespace LensControlService.Events;

public record SnapshotConsentRequested : IEvent
{
    public string FrameId { get; init; } = string.Empty;
}
