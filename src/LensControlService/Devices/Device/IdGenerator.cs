/*
 * Builds the string ID of a device from its vendor ID, product ID, serial number and connection
 * type. Generate picks a branch by connection type, and earbuds are keyed on their charge case
 * serial. Every non-network branch that yields an ID ends in BuildId, which writes vendor, hex pid
 * and serial joined by underscores. Known vendor IDs map to the VendorString names and others to a
 * hex form. An empty string means no ID could be made.
 */
using LensControlService.Interfaces.Dfu;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal class VendorString
{
    /// <summary>
    /// Each value equals its constant's name through nameof.
    /// </summary>
    public const string PLT = nameof(PLT);
    public const string POLY = nameof(POLY);
    public const string DELL = nameof(DELL);
    public const string HP = nameof(HP);
}

internal class IdConstants
{
    public const string Serialless = "SERIALLESS";
    public const string Earbuds = "EARBUDS";
    public const string HpNetwork = "HP_NTW";
}

internal class IdGenerator
{
    public static string Generate(DeviceInfo deviceInfo, string? chargeCaseSerial = null)
    {
        // A zero vendor or product ID gives no ID at all.
        if (deviceInfo.Vid == 0 || deviceInfo.Pid == 0)
        {
            return string.Empty;
        }

        if (deviceInfo.ConnectionType == DeviceConnection.IP)
        {
            // Network IDs ignore vendor and product: serial "A1" gives IdConstants.HpNetwork plus
            // "_A1", and a blank serial uses SERIALLESS.
            return GenerateForNetworkDevice(deviceInfo.SerialNumber);
        }

        if (deviceInfo.ConnectionType == DeviceConnection.USB)
        {
            // The charge case serial stands in for the device serial, as EARBUDS_ followed by the
            // case serial.
            if (deviceInfo.DeviceType == DeviceType.Earbuds && !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForDongleEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }

            return GenerateForUsbDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber, deviceInfo.FirmwareVersion);
        }

        if (deviceInfo.ConnectionType == DeviceConnection.Bluetooth)
        {
            if (deviceInfo.DeviceType == DeviceType.Earbuds && !string.IsNullOrWhiteSpace(chargeCaseSerial))
            {
                return GenerateForEarbuds(deviceInfo.Vid, deviceInfo.Pid, chargeCaseSerial);
            }

            return GenerateForBluetoothDevice(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
        }

        // Other connection types always get an ID, using the raw hex vendor and SERIALLESS when
        // the serial is missing.
        return BuildId(deviceInfo.Vid, deviceInfo.Pid, deviceInfo.SerialNumber);
    }

    private static string GenerateForEarbuds(int vid, int pid, string chargeCaseSerial)
    {
        string earbudsSerial = IdConstants.Earbuds + "_" + chargeCaseSerial;
        return GenerateForBluetoothDevice(vid, pid, earbudsSerial);
    }

    private static string GenerateForDongleEarbuds(int vid, int pid, string chargeCaseSerial)
    {
        string earbudsSerial = IdConstants.Earbuds + "_" + chargeCaseSerial;
        // The prefixed serial is never blank, so the serialless check is skipped and no firmware
        // version is needed.
        return GenerateForUsbDevice(vid, pid, earbudsSerial, null);
    }

    private static string GenerateForUsbDevice(int vid, int pid, string? serialNumber = null, string? firmwareVersion = null)
    {
        // A blank serial is accepted only for pids listed in SeriallessDeviceHelper, and a listed
        // firmware version must equal the device's. Such an ID ends in SERIALLESS and keeps its
        // pid part.
        if (string.IsNullOrWhiteSpace(serialNumber) && !SeriallessDeviceHelper.ShouldGenerateDeviceId(pid, firmwareVersion))
        {
            return string.Empty;
        }

        // Unknown vendors become "0X" plus four lowercase hex digits, which BuildId upper-cases
        // later.
        string vendorString = vid switch
        {
            0x047F => VendorString.PLT,
            0x095d => VendorString.POLY,
            0x413c => VendorString.DELL,
            0x3F0 => VendorString.HP,
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string GenerateForBluetoothDevice(int vid, int pid, string? serialNumber = null)
    {
        // Bluetooth devices get no ID without a serial, where the other paths fall back to
        // SERIALLESS.
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return string.Empty;
        }

        // Bluetooth uses its own vendor ID table, in which several IDs map to the same vendor
        // string.
        string vendorString = vid switch
        {
            0x0055 => VendorString.PLT,
            0x047F => VendorString.PLT,
            0x059E => VendorString.POLY,
            0x041E => VendorString.DELL,
            0x0065 => VendorString.HP,
            0x03F0 => VendorString.HP,
            _ => $"0X{vid:x4}",
        };

        return BuildId(vendorString, pid, serialNumber);
    }

    private static string CheckAndReturnSerialNumber(string? serialNumber)
    {
        return string.IsNullOrWhiteSpace(serialNumber) ? IdConstants.Serialless : serialNumber;
    }

    private static string GenerateForNetworkDevice(string? serialNumber)
    {
        return IdConstants.HpNetwork + "_" + CheckAndReturnSerialNumber(serialNumber);
    }

    private static string BuildId(int vid, int pid, string? serialNumber = null)
    {
        string vendorString = $"0X{vid:x4}".ToUpper();
        return BuildId(vendorString, pid, CheckAndReturnSerialNumber(serialNumber));
    }

    private static string BuildId(string vendorString, int pid, string? serialNumber = null)
    {
        // Pids listed in DfuModePids.Cameras are written one lower, so a listed pid 0x1235 would
        // appear as _0X1234.
        bool isCamera = DfuModePids.Cameras.Contains(pid);
        string pidString = $"_0X{(isCamera ? pid - 1 : pid):x4}";

        // Poly and Norsafen headsets do not need product ID generated
        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            // PLT and POLY IDs with a serial drop the pid part. Over USB, vid 0x047F, pid 0xAB12
            // and serial "S1" give "PLT_S1". An unknown vid 0x1234 with non-camera pid 0x5678
            // gives "0X1234_0X5678_S1".
            if (vendorString == VendorString.PLT || vendorString == VendorString.POLY)
            {
                pidString = string.Empty;
            }
        }

        serialNumber = CheckAndReturnSerialNumber(serialNumber);

        // Vendor and pid are upper-cased, but the serial keeps its case.
        return vendorString.ToUpper() + pidString.ToUpper() + "_" + serialNumber;
    }
}
