/*
 * Event record identifying a deleted device; the id defaults to empty.
 */
namespace LensControlService.Events;

public record DeviceDeleted : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}
