/*
 * Event record naming a device and a path; both properties stay settable after construction.
 */
namespace LensControlService.Events;

public record DeviceRebootRequested : IEvent
{
    public string DeviceId { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
