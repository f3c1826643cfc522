namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Call duration data for an individual app.
/// </summary>
public record CallDurationForApp
{
    /// <summary>
    /// Gets the name of the app.
    /// </summary>
    public string AppName { get; init; }

    /// <summary>
    /// Gets the time series of call durations.
    /// </summary>
    public IEnumerable<DurationOnDay> TimeSeries { get; init; }

    /// <summary>
    /// Gets the total time of all calls in seconds.
    /// </summary>
    public int TotalSeconds { get; init; }
}
