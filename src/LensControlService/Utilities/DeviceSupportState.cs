namespace LensControlService.Utilities;

/// <summary>
/// Describes the support state of a device.
/// </summary>
public enum DeviceSupportState
{
  /// <summary>
  /// The device support state prerelease
  /// </summary>
  Prerelease,

  /// <summary>
  /// The device firmware is older than required by any policy
  /// </summary>
  ReleasedUpdateRequired,

  /// <summary>
  /// The device has the newest firmware version
  /// </summary>
  Released,

  /// <summary>
  /// The device is near end of life
  /// </summary>
  NearEndOfLife,

  /// <summary>
  /// The device what is end of life
  /// </summary>
  EndOfLife
}
