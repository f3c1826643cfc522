/*
 * Event record pairing device and frame identifiers with a presenter tracking flag that defaults
 * to false.
 */
namespace LensControlService.Events;

public record DeviceSnapshotRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string FrameId { get; init; } = string.Empty;
    public bool PresenterTracking { get; init; }
}
