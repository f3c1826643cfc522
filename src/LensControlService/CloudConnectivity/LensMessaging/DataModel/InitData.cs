/*
 * Holds the device and proxy agent identity fields sent as the payload of an INIT request, with
 * each camelCase JSON name fixed by attribute.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record InitData
{
    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("softwareRelease")]
    public string? SoftwareRelease { get; init; }
    
    [JsonPropertyName("proxyAgent")]
    public string? ProxyAgent { get; init; }

    [JsonPropertyName("proxyAgentVersion")]
    public string? ProxyAgentVersion { get; init; }
    
    [JsonPropertyName("proxyAgentId")]
    public string? ProxyAgentId { get; init; }
}
