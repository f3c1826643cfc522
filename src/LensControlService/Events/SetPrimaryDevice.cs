using LensControlService.Events.Data;

namespace LensControlService.Events;

/// <summary>
///   Request to set the primary device
///   NOTE: This is sent internally by <seealso cref="Actors.PrimaryDeviceActor" /> to
///   other actors to indicate a change is being made server-side.
/// </summary>
public record SetPrimaryDevice : IEvent
{
  /// <summary>
  /// Defaults to an empty instance, yet receivers must still allow for null.
  /// </summary>
  public CallControlPrimaryDevice? Data { get; init; } = new();
}
