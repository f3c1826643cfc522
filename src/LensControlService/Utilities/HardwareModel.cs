/*
 * Records for a hardware model's launch and end-of-life dates and the client products and versions
 * that support it, with camelCase JSON names on each client entry.
 */
using System;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities
{
  public record HardwareModel
  {
    public DateTime? LaunchDate { get; init; } = default!;

    public DateTime? EndOfLifeDate { get; init; } = default!;

    public SupportedClient[] SupportedByClients { get; init; } = default!;
  }

  public record SupportedClient
  {
    [JsonPropertyName("productId")]
    public string ProductId { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;
  }
}
