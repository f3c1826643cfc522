namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Accumulated duration data for a particular day.
/// </summary>
public record DurationOnDay
{
    /// <summary>
    /// Gets the total time of all calls on a particular day in seconds.
    /// </summary>
    public int TotalSeconds { get; init; }

    /// <summary>
    /// Gets or sets the date of the day on which all calls were made.
    /// </summary>
    public DateTime DateTime { get; set; }
}
