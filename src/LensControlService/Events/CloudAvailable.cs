/*
 * Empty marker event signalling the cloud is available; it carries no data.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record CloudAvailable : IEvent
    {
    }
}
