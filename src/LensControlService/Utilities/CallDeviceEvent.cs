namespace LensControlService.Utilities;

/// <summary>
/// Represents specific call and device events
/// </summary>
public enum CallDeviceEvent
{
  /// <summary>
  /// Values are explicit; a new event needs an unused number so existing values stay stable.
  /// </summary>
  Unknown = 0,
  Docked = 1,
  Undocked = 2,
  TalkButtonPress = 3,
  NoDevice = 4,
  BaseButtonPress = 5,
  IdleTalkButtonPress = 6
}
