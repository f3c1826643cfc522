/*
 * Event record carrying one device id, which is settable after creation and defaults to an empty
 * string.
 */
namespace LensControlService.Events;

public record ClearLockedSettings() : IEvent
{
    public string DeviceId { get; set; } = string.Empty;
}
