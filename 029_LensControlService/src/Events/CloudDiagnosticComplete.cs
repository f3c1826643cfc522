using Interfaces;

namespace LensControlService.Events
{
    public record CloudDiagnosticComplete : IEvent
    {
    }
}
