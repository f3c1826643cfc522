namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Tenant data.
/// </summary>
public record Tenant
{
    /// <summary>
    /// Gets the tenant analytics.
    /// </summary>
    public Analytics Analytics { get; init; }
}
