/*
 * Immutable record for one available software entry and its build; strings start empty, not null,
 * and ProductBuild starts as a new instance.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record AvailableProductSoftware
{
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public ProductBuild ProductBuild { get; init; } = new();
}
