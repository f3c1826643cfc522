/*
 * Holds a Bluetooth product id read from the JSON property "pid".
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities;
using Int = LensControlService.Utilities.Int;

namespace LensControlService.Executors;

public record BluetoothId
{
  [JsonPropertyName("pid")]
  public int Pid { get; init; }
}
