/*
 * Immutable record describing a hardware product by name, with its metadata, images and model;
 * each nested property starts as a new instance rather than null.
 */
using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record HardwareProductDetails
{
    public string Name { get; init; } = string.Empty;
    public Metadata Metadata { get; init; } = new();
    public ProductImages ProductImages { get; init; } = new();
    public HardwareModel HardwareModel { get; init; } = new();
}
