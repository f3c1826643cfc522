/*
 * Holds a mutable multi-device flag plus Vid and Pid strings that default to empty.
 */
namespace LensControlService.Utilities;

public class DeviceCacheDfu
{
    public bool IsMultiDevice { get; set; }
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
}
