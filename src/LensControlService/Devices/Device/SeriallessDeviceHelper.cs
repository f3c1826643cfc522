namespace LensControlService.Devices.Device;

internal static class SeriallessDeviceHelper
{
    public static readonly Dictionary<int, string> PidFwVersionDictionary = new()
    {
        { 0xAD05, string.Empty }, // VS200 BIOSv3.1 TX mode
        { 0xAD04, string.Empty }, // VS200 BIOSv1.7 TX mode PlyOS 3.x
        { 0x0760, "1001" }, // HP_Z0_PC, currently without serials requiring to inject pid_fwversion combination into device id
    };

    /// <summary>
    /// An empty firmware entry matches any version; otherwise it must match exactly, e.g. 0x0760
    /// only with "1001".
    /// </summary>
    public static bool ShouldGenerateDeviceId(int pid, string? firmwareVersion)
    {
        return PidFwVersionDictionary.TryGetValue(pid, out var fwVersion)
               && (string.IsNullOrWhiteSpace(fwVersion) || fwVersion == firmwareVersion);
    }
}
