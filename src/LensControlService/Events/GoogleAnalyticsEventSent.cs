/*
 * Event record carrying a Google Analytics event's name and parameters; defaults keep both
 * non-null.
 */
using System.Collections.Immutable;

namespace LensControlService.Events;

public record GoogleAnalyticsEventSent : IEvent
{
    public string Name { get; init; } = string.Empty;
    public ImmutableDictionary<string, object> Parameters { get; init; } = ImmutableDictionary<string, object>.Empty;
}
