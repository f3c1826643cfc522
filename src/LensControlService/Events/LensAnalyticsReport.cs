/*
 * Analytics report event; the required keyword forces all three values at creation.
 */
namespace LensControlService.Events;

public record LensAnalyticsReport : IEvent
{
    public required string EventType { get; init; }
    public required object EventData { get; init; }
    public required string DeviceId { get; init; }
}
