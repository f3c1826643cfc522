/*
 * Nested records for hardware product software data: releases, available software, stepped upgrade
 * versions and metadata.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record HardwareProduct
{
    public SoftwareReleases? SoftwareReleases { get; init; }
    public AvailableProductSoftware? AvailableProductSoftware { get; init; }
}

public record HardwareProductMetadata
{
    public Metadata? Metadata { get; init; } = new();
}

public record AnalyticsKeyResponse
{
    /// <summary>
    /// Both this and Metadata default to new instances, so omitted fields leave empty objects
    /// rather than null.
    /// </summary>
    public HardwareProductMetadata? HardwareProduct { get; init; } = new();
}

public record GetSteppedProductSoftwareByDeviceId
{
    public ProductSoftware? ProductSoftware { get; init; }
    public List<string>? SteppedUpgradeVersionList { get; init; }
    /// <summary>
    /// A plain bool, so a missing field reads as false, the same as an explicit false.
    /// </summary>
    public bool FoundSoftware { get; init; }
}

public record ProductSoftware
{
    /// <summary>
    /// Id and Version default to empty strings, so they are not null when the fields are omitted.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public ProductBuild? ProductBuild { get; init; }
}
