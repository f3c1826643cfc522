/*
 * Link kind returned by IDevice.GetConnectionType; Unknown is the default zero value.
 */
namespace CallControl.Plugins
{
    public enum DeviceConnectionType
    {
        Unknown,
        Bluetooth,
        Usb,
    }
}
