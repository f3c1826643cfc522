namespace LensControlService.Events;

/// <summary>
///   An event in which the softphone has either entered, or left a call.
/// </summary>
public record SoftphoneInCallUpdated : IEvent
{
  /// <summary>
  ///   Whether the softphone is currently in call or not.
  /// </summary>
  public bool InCall { get; init; }
}
