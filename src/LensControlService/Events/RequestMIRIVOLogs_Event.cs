/*
 * Event record carrying only a request id, which is Guid.Empty unless set.
 */
namespace LensControlService.Events;

public record RequestMIRIVOLogs() : IEvent
{
    public Guid RequestId { get; init; } = Guid.Empty;
}
