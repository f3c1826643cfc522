/*
 * Event record holding a device id, a status flag and error text.
 */
namespace LensControlService.Events;

public record DevicePasswordChangedReceived() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
}
