/*
 * Event carrying a device's report settings; ReportsServer, unlike DeviceId, defaults to null.
 */
namespace LensControlService.Events;

public record TelemetryZooEntityUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public bool ReportsEnabled { get; init; }
    public string ReportsServer { get; init; }
}
