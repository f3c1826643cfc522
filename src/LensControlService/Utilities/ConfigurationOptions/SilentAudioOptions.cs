namespace LensControlService.Utilities.ConfigurationOptions;

public class SilentAudioOptions
{
  /// <summary>
  /// Gets or sets array of devices with the silent audio feature.
  /// </summary>
  public List<SilentAudio> DevicesData { get; set; } = [];
}

/// <summary>
/// Both values are strings defaulting to empty; as a record, two entries with equal Pid and
/// MaxVersion compare equal.
/// </summary>
public record SilentAudio
{
  /// <summary>
  /// Gets or sets pid value for the device.
  /// </summary>
  public string Pid { get; set; } = string.Empty;

  /// <summary>
  /// Gets or sets max version value for the device.
  /// </summary>
  public string MaxVersion { get; set; } = string.Empty;
}
