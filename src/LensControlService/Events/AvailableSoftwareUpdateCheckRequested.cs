/*
 * Event record naming the component whose update check was requested.
 */
namespace LensControlService.Events;

public record AvailableSoftwareUpdateCheckRequested : IEvent
{
    public string Component { get; init; } = string.Empty;
}
