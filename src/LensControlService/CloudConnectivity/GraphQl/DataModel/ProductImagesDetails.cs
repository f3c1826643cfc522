/*
 * Pairs a Name with ProductImages, defaulting to an empty string and a new ProductImages rather
 * than null.
 */
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record ProductImagesDetails
{
    /// <summary>
    ///     Name
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    ///     ProductImages
    /// </summary>
    public ProductImages ProductImages { get; init; } = new();
}
