/*
 * Event record naming one device id, an empty string unless set at creation.
 */
namespace LensControlService.Events;

public record HistoricalDeviceRemoved() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}
