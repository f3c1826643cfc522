/*
 * Event record requesting a Google Analytics event be sent; unset properties default to empty,
 * never null.
 */
using System;
using System.Collections.Immutable;

namespace LensControlService.Events;

public record SendingGoogleAnalyticsEventRequested : IEvent
{
    public Guid RequestId { get; init; } = Guid.Empty;
    public string Name { get; init; } = string.Empty;
    public ImmutableDictionary<string, object> Parameters { get; init; } = ImmutableDictionary<string, object>.Empty;
}
