using Interfaces;

namespace LensControlService.Events
{
    public record CloudAvailable : IEvent
    {
    }
}
