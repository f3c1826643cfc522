namespace LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;

/// <summary>
/// Bound from configuration; EnableAutomaticUpdate defaults to false, keeping service updates off.
/// </summary>
public class ServiceAutomaticUpdateOptions
{
    public bool EnableAutomaticUpdate { get; set; } = false;
}
