/*
 * Event record carrying one device identifier, empty unless given at initialisation.
 */
namespace LensControlService.Events;

public record DisplayFirmwareUpdateCheckRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}
