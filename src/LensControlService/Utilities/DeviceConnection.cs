namespace LensControlService.Utilities;

/// <summary>
/// Represents the connection type of a device.
/// </summary>
public enum DeviceConnection
{
  /// <summary>
  /// The connection type is unknown.
  /// </summary>
  Unknown,

  /// <summary>
  /// The device is connected via USB.
  /// </summary>
  USB,

  /// <summary>
  /// The device is connected via Bluetooth.
  /// </summary>
  Bluetooth,

  /// <summary>
  /// The device is connected via ValnenexAPI.
  /// </summary>
  ValnenexAPI,

  /// <summary>
  /// The device is connected via local pipe.
  /// </summary>
  LocalPipe,

  /// <summary>
  /// The device is connected via legacy 32-bit connection.
  /// </summary>
  Legacy32,

  /// <summary>
  /// The connection type is other.
  /// </summary>
  Other,
  /// <summary>
  /// IP and AUTHHost take the implicit values 7 and 8 after Other. A member inserted above them
  /// would shift these values.
  /// </summary>
  IP,
  AUTHHost
}
