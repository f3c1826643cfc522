using Interfaces;

namespace LensControlService.Events
{
    public record CloudDiagnosticsRequested : IEvent
    {
    }
}
