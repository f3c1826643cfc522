namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Analytics data.
/// </summary>
public record Analytics
{
    /// <summary>
    /// Gets the call duration analytics.
    /// </summary>
    public CallDuration CallDuration { get; init; }
}
