using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Represents device notification data as received from a device library.
/// </summary>
public record DeviceNotificationData
{
  /// <summary>
  /// The generated Id of the device.
  /// </summary>
  public string BusDeviceId { get; init; }

  /// <summary>
  /// The generated Id of the parent bus device.
  /// </summary>
  public string ParentBusDeviceId { get; init; }

  /// <summary>
  /// The product Id(PID) of the parent device.
  /// </summary>
  public int ParentPid { get; set; }

  /// <summary>
  /// The vendor Id(VID) of the parent device.
  /// </summary>
  public int ParentVid { get; set; }

  /// <summary>
  /// The serial number of the parent device.
  /// </summary>
  public string ParentSerialNumber { get; set; }

  /// <summary>
  /// The connection type of the device.
  /// </summary>
  public DeviceConnection Connection { get; init; }

  /// <summary>
  /// The connection type of the parent device.
  /// </summary>
  public DeviceConnection ParentConnection { get; set; }

  /// <summary>
  /// The name of the device.
  /// </summary>
  public string Name { get; init; }

  /// <summary>
  /// The vendor Id(VID) of the device.
  /// </summary>
  public int Vid { get; init; }

  /// <summary>
  /// The product Id(PID) of the device.
  /// </summary>
  public int Pid { get; init; }

  /// <summary>
  /// The headset product Id(PID) of the device.
  /// </summary>
  public int HeadsetPid { get; init; }

  /// <summary>
  /// The state of the device.
  /// </summary>
  public DeviceState State { get; init; }

  /// <summary>
  /// The multi-component state of the device (primary/secondary).
  /// </summary>
  public MultiComponentState MultiComponentState { get; init; }

  /// <summary>
  /// The enumerator of the device.
  /// </summary>
  public DeviceConnection Enumerator { get; init; }

  /// <summary>
  /// The device library that handles the device.
  /// </summary>
  public string Library { get; init; }

  /// <summary>
  /// The interface of the device.
  /// </summary>
  public string Interface { get; init; }

  /// <summary>
  /// The name of the device library that handled the device on add.
  /// </summary>
  public string HandledBy { get; init; }

  /// <summary>
  /// The serial number of the device.
  /// </summary>
  public string SerialNumber { get; init; }

  /// <summary>
  /// The recovery archive path of the device.
  /// </summary>
  public string RecoveryArchivePath { get; init; }

  /// <summary>
  /// The DFU protocol that is currently used by the device.
  /// </summary>
  public DeviceDfuProtocol DfuProtocol { get; init; }

  /// <summary>
  /// The network address of the device.
  /// </summary>
  public string Address { get; init; }

  /// <summary>
  /// The type of the device.
  /// </summary>
  public DeviceType DeviceType { get; init; }

  /// <summary>
  /// Indicates if the device can be a primary device for call control on connection.
  /// </summary>
  public bool IsAbleToBePrimaryForCallControl { get; init; }

  /// <summary>
  /// Indicates if language change is forbidden for this device.
  /// </summary>
  public bool IsLanguageChangeForbidden { get; init; }

  /// <summary>
  /// Indicates if device has charge case.
  /// </summary>
  public bool HasChargeCase { get; init; }

  /// <summary>
  /// The device's encryption state
  /// </summary>
  public DeviceEncryption DeviceEncryption { get; init; }

  /// <summary>
  /// Initializes a new instance of the <see cref="DeviceNotificationData"/> class.
  /// </summary>
  public DeviceNotificationData()
  {
    // Text properties start empty rather than null so readers can use them without null checks.
    // Any value given in an object initializer replaces these after the constructor runs. Record
    // value equality treats an empty string and null as different, so this default matters when
    // comparing instances.
    BusDeviceId = string.Empty;
    ParentBusDeviceId = string.Empty;
    // ParentSerialNumber, like ParentPid, ParentVid and ParentConnection, has a public setter, so
    // it can still be filled in after construction, unlike the init-only members.
    ParentSerialNumber = string.Empty;
    Name = string.Empty;
    Library = string.Empty;
    Interface = string.Empty;
    HandledBy = string.Empty;
    SerialNumber = string.Empty;
    RecoveryArchivePath = string.Empty;
    Address = string.Empty;
    // DeviceType and DeviceEncryption are set to Unknown explicitly instead of keeping the enum's
    // zero default. Connection, ParentConnection, State, MultiComponentState, Enumerator and
    // DfuProtocol get no such assignment and stay at their zero value, as do the int and bool
    // properties.
    DeviceType = DeviceType.Unknown;
    DeviceEncryption = DeviceEncryption.Unknown;
  }
}
