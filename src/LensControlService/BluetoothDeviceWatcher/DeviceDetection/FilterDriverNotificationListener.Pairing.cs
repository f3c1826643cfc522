using System;
using Microsoft.Extensions.Logging;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public partial class FilterDriverNotificationListener
    {
        private const int BluetoothAddressLength = 6;

        // Asks the first Bluetooth radio whether the device of the pair request (its address is the payload's first six
        // bytes, least significant first) is already authenticated with this machine.
        private bool IsBtDevicePaired(byte[] payload)
        {
            var findRadioParams = new Interop.BluetoothFindRadioParams();
            IntPtr findHandle = this.interop.CallBluetoothFindFirstRadio(ref findRadioParams, out IntPtr radioHandle);
            if (findHandle == IntPtr.Zero)
            {
                this.logger.LogWarning("No Bluetooth radio found: {0}.", this.interop.CallGetLastPInvokeError());
                // Without a radio the device counts as not paired, so the pairing request is still
                // passed on.
                return false;
            }

            try
            {
                byte[] address = new byte[sizeof(ulong)];
                // The payload must hold at least six bytes. The two high bytes stay zero, so the
                // 48-bit address fits in a ulong.
                Array.Copy(payload, address, BluetoothAddressLength);
                var deviceInfo = new Interop.BluetoothDeviceInfo { address = BitConverter.ToUInt64(address) };

                uint result = this.interop.CallBluetoothGetDeviceInfo(radioHandle, ref deviceInfo);
                return result == (uint)Win32ErrorCodes.ERROR_SUCCESS && deviceInfo.authenticated;
            }
            finally
            {
                this.interop.CallBluetoothFindRadioClose(findHandle);
                CloseHandle(radioHandle);
            }
        }
    }
}
