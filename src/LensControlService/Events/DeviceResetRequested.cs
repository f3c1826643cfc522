/*
 * Event record carrying one device identifier that stays settable after construction.
 */
namespace LensControlService.Events;

public record DeviceResetRequested : IEvent
{
    public string DeviceId { get; set; } = string.Empty;
}
