/*
 * Carries processed conversation analytics samples for one lens device as a single event.
 */
using System.Collections.Generic;

namespace LensControlService.Events;

public record ConversationAnalyticsEventBatch : IEvent, IBatchedAcousticEvent<ConversationAnalyticsEventProcessed>
{
    public string LensDeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so an unset batch enumerates nothing.
    /// </summary>
    public IEnumerable<ConversationAnalyticsEventProcessed> BatchedData { get; init; } =
        new List<ConversationAnalyticsEventProcessed>();
}
