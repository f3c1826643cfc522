namespace LensControlService.Utilities;

// Valnenex Device Names
public static class DeviceNameConstants
{
  // Valnenex Headset Names
  public const string ValnenexString = "valnenex";

  // Valnenex Dongle Names
  public const string VFree60 = "vfree 60";
  /// <summary>
  /// All names are stored in lowercase, so they match only lowercased text or a case-insensitive
  /// comparison.
  /// </summary>
  public const string Vsurround8 = "vsurround 8";
  public const string Vfocus2 = "vfocus2";
  public const string V4320 = "v4320";
}
