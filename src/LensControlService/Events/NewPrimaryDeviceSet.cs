using LensControlService.Events.Data;

namespace LensControlService.Events;

/// <summary>
///   A new primary device has been set with data.
///   NOTE: this is initiated from a softphone
/// </summary>
public record NewPrimaryDeviceSet : IEvent
{
  /// <summary>
  /// Defaults to an empty instance; null only if a sender assigns null.
  /// </summary>
  public CallControlPrimaryDevice? Data { get; init; } = new();
}
