/*
 * Empty marker event signalling the cloud is unavailable; it carries no data.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record CloudUnavailable : IEvent
    {
    }
}
