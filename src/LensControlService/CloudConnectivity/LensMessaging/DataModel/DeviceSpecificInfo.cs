/*
 * Holds one device's identity strings, addresses and component versions as an init-only record.
 * The copy constructor duplicates every property and builds a new ComponentVersions from the
 * source's, so a with expression yields an object that does not share that member.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Model for device specific information to send to Zoo.
/// </summary>
public record DeviceSpecificInfo
{
    public string Type { get; init; } = string.Empty;

    public string BuildCode { get; init; } = string.Empty;

    public string VersionHash { get; init; } = string.Empty;

    public string GenesSerialNumber { get; init; } = string.Empty;

    public string TattooSerialNumber { get; init; } = string.Empty;

    public string ModelId { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, which default to empty, HeadsetType starts as "0" when not set.
    /// </summary>
    public string HeadsetType { get; init; } = "0";

    public ComponentVersions ComponentVersions { get; init; }

    public string MacAddress { get; init; } = string.Empty;

    public string Ipv4Address { get; init; } = string.Empty;

    public string Color { get; init; } = string.Empty;

    public string FormFactor { get; init; } = string.Empty;

    /// <summary>
    /// Because it takes the record's own type, this serves as the record's copy constructor for
    /// with expressions.
    /// </summary>
    public DeviceSpecificInfo(DeviceSpecificInfo other)
    {
        Type = other.Type;
        BuildCode = other.BuildCode;
        VersionHash = other.VersionHash;
        GenesSerialNumber = other.GenesSerialNumber;
        TattooSerialNumber = other.TattooSerialNumber;
        ModelId = other.ModelId;
        HeadsetType = other.HeadsetType;
        Ipv4Address = other.Ipv4Address;
        MacAddress = other.MacAddress;
        ComponentVersions = new ComponentVersions(other.ComponentVersions);
        Color = other.Color;
        FormFactor = other.FormFactor;
    }

    public DeviceSpecificInfo()
    {
    }
}
