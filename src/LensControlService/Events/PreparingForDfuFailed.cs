/*
 * Event record linking a request Guid, which defaults to Guid.Empty, to a device ID.
 */
namespace LensControlService.Events
{
    public record PreparingForDfuFailed : IEvent
    {
        public Guid DfuRequestId { get; init; } = Guid.Empty;
        public string DeviceId { get; init; } = string.Empty;
    }
}
