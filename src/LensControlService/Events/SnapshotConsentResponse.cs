/*
 * Event answering a consent request. FrameId matches it to that request, and Consent defaults to
 * false.
 */
namespace LensControlService.Events;

public record SnapshotConsentResponse : IEvent
{
    public bool Consent { get; init; }

    public string FrameId { get; init; } = string.Empty;
}
