namespace LensControlService.Utilities;

/// <summary>
/// Represents the sub type of a device.
/// </summary>
public enum DeviceType
{
  /// <summary>
  /// The device is a headset.
  /// </summary>
  Headset,

  /// <summary>
  /// The device is a dongle.
  /// </summary>
  Dongle,

  /// <summary>
  /// The device is a base.
  /// </summary>
  Base,

  /// <summary>
  /// The device is a speaker.
  /// </summary>
  Speaker,

  /// <summary>
  /// The device is earbuds.
  /// </summary>
  Earbuds,

  /// <summary>
  /// The device is a charge case.
  /// </summary>
  ChargeCase,

  /// <summary>
  /// The device is a charge stand.
  /// </summary>
  ChargeStand,

  /// <summary>
  /// The device is a deskphone.
  /// </summary>
  Deskphone,

  /// <summary>
  /// The device is a camera.
  /// </summary>
  Camera,

  /// <summary>
  /// The device is an AVP. Not actually an actual portal device. HDX
  /// </summary>
  VideoEndPoint,

  /// <summary>
  /// The device is a generic mobile device.
  /// </summary>
  PhoneGeneric,

  /// <summary>
  /// The device is a iphone.
  /// </summary>
  PhoneiPhone,

  /// <summary>
  /// The device is an android phone.
  /// </summary>
  PhoneAndroid,

  /// <summary>
  /// The device is a generic computer.
  /// </summary>
  ComputerGeneric,

  /// <summary>
  /// The device is a PC using the Valnenex Agent.
  /// </summary>
  WindowsAG,

  /// <summary>
  /// The device is a Mac using the Valnenex Agent.
  /// </summary>
  MacAG,

  /// <summary>
  /// The device is an iPad using the Valnenex Agent.
  /// </summary>
  IpadAG,

  /// <summary>
  /// The device is a Left Earbud (for example Savi 8200 series).
  /// </summary>
  LeftEarbud,

  /// <summary>
  /// The device is a Right Earbud (for example Savi 8200 series).
  /// </summary>
  RightEarbud,

  /// <summary>
  /// The device type is unknown.
  /// </summary>
  Unknown,

  /// <summary>
  /// The device is a Valnenex Devices.
  /// </summary>
  ValnenexDevices_All,

  /// <summary>
  /// The device is a ValnenexBthDevice.
  /// </summary>
  ValnenexBthDevice,

  /// <summary>
  /// The device is a ValnenexUsbDevice.
  /// </summary>
  ValnenexUsbDevice,

  /// <summary>
  /// The device is a Taopodocking stand.
  /// </summary>
  Dock,
  
  /// <summary>
  /// The device is a Display.
  /// </summary>
  Display,
  /// <summary>
  /// Values follow declaration order, so default(DeviceType) is Headset (0), not Unknown, and an
  /// unset field reads as a headset.
  /// </summary>
  HuddleCamera,
  HuddleSpace,
  PolyCamera,
  IPCamera,
  DeskPhoneDtc,
  DisplayManagerDtc,
  DrataviaRealPresenceTrio,
  Wifi,
  dwca,
  NoDeviceFound,
  /// <summary>
  /// Appending new members after this one keeps the numeric values of existing members unchanged.
  /// </summary>
  LegacyHeadset
}
