/*
 * Product IDs kept as strings of decimal digits, with "0" used as the empty PID value.
 */
namespace LensControlService.Utilities;

public static class DevicePidConstants
{
  // Empty Device Pid
  public const string EmptyPid = "0";

  // Valnenex Device Pids
  public const string Vfocus2Pid = "354";
  public const string V4320Pid = "364";
  public const string Vsurround8Pid = "380";
  public const string Vfree60Pid = "53254";
}
