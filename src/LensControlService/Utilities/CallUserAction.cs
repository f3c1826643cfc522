namespace LensControlService.Utilities;

/// <summary>
/// Represents the different types of user actions that can occur during a call
/// </summary>
public enum CallUserAction
{
  /// <summary>
  /// Unknown is 0, so a default value names neither the device nor the UI as the source.
  /// </summary>
  Unknown = 0,
  DeviceEvent = 1,  // Represents actions from the device (own events)
  SoftphoneUI = 2   // Represents actions from the UI (external events)
}
