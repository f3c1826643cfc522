/*
 * Event record carrying face-tracking counts for one device, identified by id and MAC.
 */
namespace LensControlService.Events;

public record DeviceFaceTrackingUpdated : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;

    /// <summary>
    /// These numeric fields default to 0 when not set.
    /// </summary>
    public long SourceId { get; init; }
    public long Count { get; init; }
    public long UpdateTime { get; init; }
};
