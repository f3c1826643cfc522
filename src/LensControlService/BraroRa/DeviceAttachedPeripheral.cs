namespace LensControlService.BraroRa;

/// <summary>
/// A peripheral attached to a device (e.g. to a room system), as listed in the "Device Info Peripherals All Devices"
/// setting or sent in a peripheral status change event.
/// </summary>
public record DeviceAttachedPeripheral
{
    /// <summary>The connection to the device, e.g. "IP LLN" or "A2B".</summary>
    public string Connection { get; init; } = string.Empty;

    /// <summary>The status, e.g. "connected".</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>The type of the peripheral.</summary>
    public string DeviceType { get; init; } = string.Empty;

    /// <summary>The peripheral's own information.</summary>
    public PeripheralDeviceInfo DeviceInfo { get; init; } = new();
}

/// <summary>Information about a peripheral and the devices connected to it.</summary>
public record PeripheralDeviceInfo
{
    /// <summary>
    /// The five scalar values here and the ConnectedDevices list are all that Equals compares.
    /// </summary>
    public string MacAddress { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    public List<PeripheralConnectedDevice>? ConnectedDevices { get; init; }

    /// <summary>
    /// Connected devices are compared in order, element by element. A null list counts as empty, so
    /// null and an empty list are equal here.
    /// </summary>
    public virtual bool Equals(PeripheralDeviceInfo? other)
        => other is not null
            && (MacAddress, SerialNumber, ProductName, SystemName, SoftwareVersion)
                == (other.MacAddress, other.SerialNumber, other.ProductName, other.SystemName, other.SoftwareVersion)
            && (ConnectedDevices ?? []).SequenceEqual(other.ConnectedDevices ?? []);

    /// <summary>
    /// This hashes only MacAddress and SerialNumber. Infos that are equal under Equals always share
    /// these two values, so the hash stays consistent, but infos that differ elsewhere may collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(MacAddress, SerialNumber);
}

/// <summary>A device connected to a peripheral.</summary>
public record PeripheralConnectedDevice
{
    public string SerialNumber { get; init; } = string.Empty;
    public string DeviceType { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string SystemName { get; init; } = string.Empty;
    public string SoftwareVersion { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
}
