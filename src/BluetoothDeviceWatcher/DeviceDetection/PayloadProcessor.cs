/*
 * Decodes a nine-byte notification buffer: a MAC address from bytes zero to five, a numeric id
 * from bytes six and seven, and a type from byte eight. A null or wrong-length buffer yields an
 * empty string.
 */
using System.Net.NetworkInformation;

namespace BluetoothDeviceWatcher.DeviceDetection;

public static class PayloadProcessor
{
    private const int BluetoothPairingTypeIndex = 8;
    private const int MacAddressLength = 6;
    private const int DeviceIdOffset = 3;
    public const int QuavoDorNotificationBufferSize = 9;

    public static string MacAddressFromPayload(byte[] data)
    {
        if (data?.Length != QuavoDorNotificationBufferSize)
        {
            return string.Empty;
        }

        // Reversing moves original bytes five down to zero into indexes three to eight, so bytes
        // 01 02 03 04 05 06 read as 06:05:04:03:02:01.
        var macAddressString = BitConverter.ToString(data.Reverse().ToArray(), DeviceIdOffset, MacAddressLength);
        try
        {
            PhysicalAddress.Parse(macAddressString);
        }
        catch (FormatException)
        {
            return string.Empty;
        }

        return macAddressString.Replace('-', ':').ToLower();
    }

    public static string DeviceIdFromPayload(byte[] data)
    {
        if (data?.Length != QuavoDorNotificationBufferSize)
        {
            return string.Empty;
        }

        // Reads bytes six and seven in the platform's byte order.
        return BitConverter.ToUInt16(data, MacAddressLength).ToString();
    }

    public static string DeviceBluetoothTypeFromPayload(byte[] data)
    {
        if (data?.Length != QuavoDorNotificationBufferSize)
        {
            return string.Empty;
        }

        var bluetoothType = data[BluetoothPairingTypeIndex];
        return bluetoothType.ToString();
    }
}
