/*
 * Empty marker event asking for cloud diagnostics to run; it carries no data.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public record CloudDiagnosticsRequested : IEvent
    {
    }
}
