/*
 * Event record holding one device ID, empty unless set.
 */
namespace LensControlService.Events
{
    public record PostponeDFURequested : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
    }
}
