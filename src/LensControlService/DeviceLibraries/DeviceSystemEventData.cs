namespace LensControlService.DeviceLibraries;

/// <summary>
/// Represents device specific system event data.
/// </summary>
public record DeviceSystemEventData
{
  /// <summary>
  /// The library generated Id of the device.
  /// </summary>
  public string DeviceId { get; init; }

  /// <summary>
  /// The event specific data.
  /// </summary>
  public string EventData { get; init; }

  /// <summary>
  /// The event type.
  /// </summary>
  public string Type { get; init; }

  /// <summary>
  /// Initializes a new instance of the <see cref="DeviceSystemEventData"/> class.
  /// </summary>
  public DeviceSystemEventData()
  {
    // Unset fields read as empty strings rather than null. Being init-only, they can change
    // afterwards only through a with expression.
    DeviceId = string.Empty;
    EventData = string.Empty;
    Type = string.Empty;
  }
}
