namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
///     DeviceComponentInput
/// </summary>
public record DeviceComponentInput
{
    /// <summary>
    ///     Name
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///     Version
    /// </summary>
    public string Version { get; init; } = string.Empty;
}
