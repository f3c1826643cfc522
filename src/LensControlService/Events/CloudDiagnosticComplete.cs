/*
 * Empty marker event signalling a cloud diagnostic finished; it carries no data.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record CloudDiagnosticComplete : IEvent
    {
    }
}
