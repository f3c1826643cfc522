/*
 * Event record naming a component by string, empty unless set.
 */
namespace LensControlService.Events
{
    public record PostponeSoftwareUpdateRequested : IEvent
    {
        public string Component { get; init; } = string.Empty;
    }
}
