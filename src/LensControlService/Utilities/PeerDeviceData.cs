/*
 * Serializable record for one peer device: two serial numbers and its device state. It maps them
 * to camelCase JSON names, and in XML to attributes and an element.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace LensControlService.Utilities
{
  [Serializable]
  public record PeerDeviceData
  {
    [JsonPropertyName("genesSerialNumber")]
    [XmlAttribute]
    public string GenesSerialNumber { get; init; }


    [JsonPropertyName("tattooSerialNumber")]
    [XmlAttribute]
    public string TattooSerialNumber { get; init; }

    [JsonPropertyName("deviceState")]
    [XmlElement(Type = typeof(DeviceState))]
    public DeviceState DeviceState { get; set; } = default!;

    /// <summary>
    /// A new instance starts with empty serial numbers rather than null.
    /// </summary>
    public PeerDeviceData()
    {
      GenesSerialNumber = string.Empty;
      TattooSerialNumber = string.Empty;
    }
  }
}
