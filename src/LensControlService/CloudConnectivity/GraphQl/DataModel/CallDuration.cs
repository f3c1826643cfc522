namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Analytics of call durations.
/// </summary>
public record CallDuration
{
    /// <summary>
    /// Gets the analytics of call durations by app.
    /// </summary>
    public IEnumerable<CallDurationForApp> ByApp { get; init; }
}
