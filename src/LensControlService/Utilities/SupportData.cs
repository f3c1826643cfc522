/*
 * Mutable serializable class holding a device's support state and version. It uses the same
 * lowercase names for JSON properties and XML attributes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace LensControlService.Utilities
{
  [Serializable]
  public class SupportData
  {

    [JsonPropertyName("state")]
    [XmlAttribute("state")]
    public DeviceSupportState State { get; set; } = DeviceSupportState.Released;

    [JsonPropertyName("version")]
    [XmlAttribute("version")]
    public string Version { get; set; } = string.Empty;
  }
}
