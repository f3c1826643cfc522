/*
 * Describes the primary device and its host machine as a flat set of strings that System.Text.Json
 * writes under the explicit camelCase names. It inherits the three proxy-agent fields, so one
 * object carries both sets.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record PrimaryDeviceInfoData : ProxyAgentData
{
    /// <summary>
    /// A default! property holds null at runtime until an initializer assigns it, because the !
    /// only silences nullable warnings.
    /// </summary>
    [JsonPropertyName("hardwareRevision")]    public string HardwareRevision { get; init; } = default!;
    [JsonPropertyName("productFamily")]    public string ProductFamily { get; init; } = default!;
    [JsonPropertyName("productId")]    public string ProductId { get; init; } = default!;
    [JsonPropertyName("hardwareModel")]    public string HardwareModel { get; init; } = default!;
    /// <summary>
    /// This is the only property here with a non-null default, so it has a value even when the
    /// creator never sets it.
    /// </summary>
    [JsonPropertyName("manufacturer")]    public string Manufacturer { get; init; } = "Valnenex";
    [JsonPropertyName("macAddress")]    public string MacAddress { get; init; } = default!;
    [JsonPropertyName("offsetGMT")]    public string OffsetGMT { get; init; } = default!;
    [JsonPropertyName("serialNumber")]    public string SerialNumber { get; init; } = default!;
    [JsonPropertyName("softwareRelease")]    public string SoftwareRelease { get; init; } = default!;
    [JsonPropertyName("hostOS")]    public string HostOS { get; init; } = default!;
    [JsonPropertyName("hostOSVersion")]    public string HostOSVersion { get; init; } = default!;
    [JsonPropertyName("hostOSBuild")]    public string HostOSBuild { get; init; } = default!;
    [JsonPropertyName("hostHardware")]    public string HostHardware { get; init; } = default!;
    [JsonPropertyName("hostName")]    public string HostName { get; init; } = default!;
}
