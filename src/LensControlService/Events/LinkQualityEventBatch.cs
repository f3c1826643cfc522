namespace LensControlService.Events;

/// <summary>
///   A batch of LinkQualityEventProcessed events
/// </summary>
public record LinkQualityEventBatch : IEvent, IBatchedAcousticEvent<LinkQualityEventProcessed>
{
  /// <summary>
  ///   The LENS device id associated with the LinkQuality events received.
  /// </summary>
  public string LensDeviceId { get; init; } = string.Empty;

  /// <summary>
  ///   The batch of LinkQualityEventProcessed events
  /// </summary>
  public IEnumerable<LinkQualityEventProcessed> BatchedData { get; init; } = new List<LinkQualityEventProcessed>();
}
