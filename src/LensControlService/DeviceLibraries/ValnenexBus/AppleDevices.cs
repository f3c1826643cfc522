namespace LensControlService.DeviceLibraries.ValnenexBus;

public class AppleDevices
{
    // https://devicehunt.com/all-usb-vendors has vid 1452 for "Apple Mobile Devices"
    public const int AppleMobileDevicesVid = 1452;

    /// <summary>
    /// Given the vid, determines if it is an Apple device.
    /// </summary>
    /// <param name="vid">Vendor id of the device.</param>
    /// <returns>True if the device under Apple's control, false otherwise.</returns>
    public static bool IsAppleDevice(int vid)
    {
        // Only this one vendor id counts; every other value returns false.
        return vid == AppleMobileDevicesVid;
    }
}
