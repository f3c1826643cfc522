namespace LensControlService.DeviceLibraries;

/// <summary>
/// Represents an exception thrown when a device setting is not supported by the device library's driver.
/// </summary>
public class SettingNotSupportedException : InvalidOperationException
{
  /// <summary>
  /// The Id of the device that does not support the setting.
  /// </summary>
  public string DeviceId { get; }

  /// <summary>
  /// The name of the setting that is not supported.
  /// </summary>
  public string SettingName { get; }
}
