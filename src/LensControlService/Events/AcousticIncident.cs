/*
 * Defines the acoustic incident event records: a raw occurrence event that reuses the incident
 * info shape, a flattened processed incident, and a per-device batch that carries many processed
 * incidents as one event.
 */
using LensControlService.LensServiceApi.Messages;

using System.Collections.Generic;

namespace LensControlService.Events;

public record AcousticIncidentOccurred : AcousticIncidentInfo, IEvent { }

public record AcousticIncidentProcessed
{
    public int LimiterBitMask { get; init; }

    public IEnumerable<string> ActiveLimiters { get; init; } = [];

    public int IncidentDuration { get; init; }

    public float GainThreshold { get; init; }

    public int DurationThreshold { get; init; }

    public float AudioLevelBeforeLimiting { get; init; }

    public float AudioLevelAfterLimiting { get; init; }

    public string IncidentTime { get; init; } = "";

    public string CallId { get; init; } = "";
}

public record AcousticIncidentEventBatch :
    IEvent,
    IBatchedAcousticEvent<AcousticIncidentProcessed>
{
    public string LensDeviceId { get; init; } = "";

    /// <summary>
    /// Defaults to an empty collection, so consumers can enumerate it without a null check.
    /// </summary>
    public IEnumerable<AcousticIncidentProcessed> BatchedData { get; init; } = [];
}
