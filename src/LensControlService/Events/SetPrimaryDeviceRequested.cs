namespace LensControlService.Events;

/// <summary>
///   A request to set the primary device from the UI.
/// </summary>
/// <remarks>
///   This is different from the <see cref="SetPrimaryDevice" /> event, which is sent by the <seealso cref="Actors.PrimaryDeviceActor" /> to other actors.
/// </remarks>
public record SetPrimaryDeviceRequested : IEvent
{
  /// <summary>
  /// Defaults to an empty string, so an unset request carries no device id.
  /// </summary>
  public string DeviceId { get; init; } = string.Empty;
}
