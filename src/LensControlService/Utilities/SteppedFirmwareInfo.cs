using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities
{
  /// <summary>
  /// Record type for storing stepped firmware information.
  /// </summary>
  [Serializable]
  public record SteppedFirmwareInfo
  {
    /// <summary>
    /// Used to store unique id for firmware.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; }

    /// <summary>
    /// Used to store product software information.
    /// </summary>
    [JsonPropertyName("productSoftwareVersion")]
    public string ProductSoftwareVersion { get; init; }

    /// <summary>
    /// Used to store version number information for firmware.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; }

    /// <summary>
    /// Used to store URL to download firmware.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; init; }

    /// <summary>
    /// Used to store release notes received from cloud.
    /// </summary>
    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; }

    /// <summary>
    /// Used to store stepped firmware list.
    /// </summary>
    [JsonPropertyName("steppedVersionList")]
    public List<string> SteppedVersionList { get; init; }

    /// <summary>
    /// Public constructor.
    /// </summary>
    public SteppedFirmwareInfo()
    {
      // Each string and the list start empty, so properties missing from the JSON read as empty
      // instead of null.
      Id = string.Empty;
      Version = string.Empty;
      ProductSoftwareVersion = string.Empty;
      Url = string.Empty;
      ReleaseNotes = string.Empty;
      // A new list per instance; a copy made with a with-expression shares this same list.
      SteppedVersionList = new List<string>();

    }
  }
}
