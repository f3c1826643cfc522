namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The response payload of the query for call duration analytics.
/// </summary>
public record CallDurationResponse
{
    /// <summary>
    /// Gets the tenant data.
    /// </summary>
    public Tenant Tenant { get; init; }
}
