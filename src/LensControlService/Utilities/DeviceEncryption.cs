namespace LensControlService.Utilities;

/// <summary>
/// Describes the encryption state of a device.
/// </summary>
public enum DeviceEncryption
{
  /// <summary>
  /// The encryption state is unknown.
  /// </summary>
  Unknown = -1,

  /// <summary>
  /// The device is not encrypted.
  /// </summary>
  Unencrypted = 0,

  /// <summary>
  /// The device is encrypted.
  /// </summary>
  Encrypted = 1
}
