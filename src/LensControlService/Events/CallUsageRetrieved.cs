/*
 * Event record reporting a call-usage retrieval and the call durations for each app.
 */
using LensControlService.Events.Data;
using System.Collections.Immutable;

namespace LensControlService.Events;

public record CallUsageRetrieved : IEvent
{
    /// <summary>
    /// False unless set, so a default instance reads as failed.
    /// </summary>
    public bool IsSuccess { get; init; } = false;

    /// <summary>
    /// Starts as the shared empty immutable list, so it is never null by default.
    /// </summary>
    public IImmutableList<CallDurationForApp> CallDurationByApp { get; init; } =
        ImmutableList<CallDurationForApp>.Empty;
}
