/*
 * An event record reporting a session change, with the kind given by SessionEventType.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;
public record SessionEvent : IEvent
{
    public SessionEventType SessionEventType { get; init; }
}
