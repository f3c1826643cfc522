/*
 * Wraps optional ProductImagesDetails under HardwareProduct, which stays null when not set.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record ProductImagesCatalogResponse
{
    /// <summary>
    ///     HardwareProduct
    /// </summary>
    public ProductImagesDetails? HardwareProduct { get; init; }
}
