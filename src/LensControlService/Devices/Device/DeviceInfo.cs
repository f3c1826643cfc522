using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// DTO that encapsulates information about a device.
/// </summary>
internal class DeviceInfo
{
    /// <summary>
    /// Gets or sets the Vendor ID (e.g., USB VID, BlueHID API VID, etc)
    /// </summary>
    public int Vid { get; set; } = 0;

    /// <summary>
    /// Gets or sets the Product ID (e.g., USB PID, BlueHID API PID, etc)
    /// </summary>
    public int Pid { get; set; } = 0;

    /// <summary>
    /// Gets or sets the way the device is connected.
    /// </summary>
    public DeviceConnection ConnectionType { get; set; }

    /// <summary>
    /// Gets or sets the HEX value of the device's Serial Number.
    /// </summary>
    /// <example>E283CB51A2AAB7E9</example>
    public string SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the type of the device.
    /// </summary>
    public DeviceType DeviceType { get; set; }

    /// <summary>
    /// Gets or sets the Firmware Version.
    /// </summary>
    /// <example>FF.1.2.3-456.00-Beta7</example>
    public string FirmwareVersion { get; set; }

    /// <summary>
    /// Gets or sets the bus address on which the device is connected.
    /// </summary>
    public string DeviceAddress { get; set; }

    /// <summary>
    /// Gets or sets the device path.
    /// </summary>
    public string DevicePath { get; set; }
}
