namespace LensControlService.Events;

/// <summary>
///   The processed link quality data received from the ATC device, and the VTC link quality pattern
/// </summary>
public record LinkQualityEventProcessed
{
  /// <summary>
  ///   ATC polling cycle(0=not supported, 1, 2, 4, 6, 10, 20) in seconds
  /// </summary>
  public required int Periodicity { get; init; }

  /// <summary>
  ///   Decoded Link quality (scores from 0-100)
  /// </summary>
  public required float RSSI { get; init; }

  /// <summary>
  ///   Listening Fraction Of missed packets (0-100) 0=no information is available
  /// </summary>
  public required int LFOM { get; init; }

  /// <summary>
  ///   The raw string from the ATC
  /// </summary>
  public string RawLinkQuality { get; init; } = string.Empty;

  /// <summary>
  ///   The reported originating time of the link quality event
  /// </summary>
  public string IncidentTime { get; init; } = string.Empty;

  /// <summary>
  ///   The version of the link quality event.
  /// </summary>
  public string LinkQualityVersion { get; init; } = string.Empty;

  ///<summary>
  ///  Call id for a link quality message which is common for all messages within a single session
  /// </summary>
  public string CallId { get; init; } = string.Empty;

  /// <summary>
  ///   BLE or USB, or unknown
  /// </summary>
  public string Type { get; init; } = string.Empty;
}
