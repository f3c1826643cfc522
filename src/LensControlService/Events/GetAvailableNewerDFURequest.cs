/*
 * Event record carrying only a device ID, which is empty unless set.
 */
namespace LensControlService.Events
{
    public record GetAvailableNewerDFURequest : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
    }
}
