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

  /// <summary>
  /// Initializes a new instance of the <see cref="SettingNotSupportedException"/> class.
  /// </summary>
  public SettingNotSupportedException(string deviceId, string settingName, Exception? innerException = null)
    : base($"Setting {settingName} is not supported by device {deviceId}", innerException)
  {
    // Both values are kept as properties beside the message, so handlers can read them without
    // parsing the text.
    DeviceId = deviceId;
    SettingName = settingName;
  }
}
