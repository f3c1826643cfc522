/*
 * Wider filter set than DeviceConnectionType, used when plugins request or match devices.
 */
namespace CallControl.Plugins
{
    public enum SupportedDeviceConnectionType
    {
        USB,
        Bluetooth,
        All,
        Headset,
        Standard,
        SoftwareDevice,
        UsbWithVid,
    }
}
