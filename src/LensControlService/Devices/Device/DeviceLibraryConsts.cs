/*
 * Holds shared string constants: two device library names and a value for an unknown driver.
 */
namespace LensControlService.Devices.Device
{
    public static class DeviceLibraryConsts
    {
        public const string HPDocksLibraryName = "HPDocks";
        public const string LegacyLibraryName = "legacy32Lib";
        public const string DriverUnknown = "Unknown";
    }
}
