/*
 * Event record carrying an application id and component name, both defaulting to empty strings.
 */
namespace LensControlService.Events;

public record ApplicationDeviceRegistered : IEvent
{
    public string ApplicationId { get; init; } = string.Empty;
    public string Component { get; init; } = string.Empty;
}
