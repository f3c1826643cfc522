/*
 * Event reporting call state, where IsInCall reads false unless it is set.
 */
namespace LensControlService.Events;

public record InCallUpdated : IEvent
{
    public bool IsInCall { get; init; }
}
