/*
 * Holds the proxy agent's name, version and id under PascalCase JSON names, unlike the camelCase
 * names of the derived PrimaryDeviceInfoData.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record ProxyAgentData
{
    [JsonPropertyName("ProxyAgent")]    public string ProxyAgent { get; init; } = default!;
    [JsonPropertyName("ProxyAgentVersion")]    public string ProxyAgentVersion { get; init; } = default!;
    [JsonPropertyName("ProxyAgentId")]    public string ProxyAgentId { get; init; } = default!;
}
