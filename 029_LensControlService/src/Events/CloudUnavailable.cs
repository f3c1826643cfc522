using Interfaces;

namespace LensControlService.Events
{
    public record CloudUnavailable : IEvent
    {
    }
}
