/*
 * Defines one processed acoustic incident's measurements and a record that groups many of them
 * under one device, so a whole batch travels as a single event.
 */
using System.Collections.Generic;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events
{
    /// <summary>
    /// Not an event itself; it reaches the event path only inside a TwaEventBatch.
    /// </summary>
    public record TwaEventProcessed
    {
        public int Periodicity { get; init; }
        public float AudioLevelBeforeLimiting { get; init; }
        public float AudioLevelAfterLimiting { get; init; }
        public int Duration { get; init; }
        public float DurationThreshold { get; init; }
        /// <summary>
        /// Kept as text; nothing here parses it into a time value.
        /// </summary>
        public string IncidentTime { get; init; } = string.Empty;
        public string CallId { get; init; } = string.Empty;
        public string LineType { get; init; } = string.Empty;
    }

    /// <summary>
    /// Implements IBatchedAcousticEvent with TwaEventProcessed as its item type, exposed through
    /// BatchedData.
    /// </summary>
    public record TwaEventBatch : IEvent, IBatchedAcousticEvent<TwaEventProcessed>
    {
        public string LensDeviceId { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, so an unset batch enumerates as empty.
        /// </summary>
        public IEnumerable<TwaEventProcessed> BatchedData { get; init; } = new List<TwaEventProcessed>();
    }
}
