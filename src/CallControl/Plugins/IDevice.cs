/*
 * Abstraction over one audio endpoint. It covers identity (id, friendly names, serial, Bluetooth
 * address, system path, product id), mute and volume control, activation state, and the device's
 * audio sessions. Several identity values come as setter and getter pairs, so those getters return
 * what callers stored. SetActivated hands the device an IAudioMixerMuteListener, while
 * SetDeactivated takes no argument.
 */
using System.Collections.Generic;

namespace CallControl.Plugins
{
    public interface IDevice
    {
        string GetId();
        string GetBtMacAddress();
        string GetFriendlyName();
        string GetDeviceInterfaceFriendlyName();
        /// <summary>
        /// Returns bool so callers can tell whether the mute request took effect.
        /// </summary>
        bool SetMuted(bool isMuted);
        bool IsActivated();
        void SetActivated(IAudioMixerMuteListener listener);
        void SetDeactivated();
        DeviceConnectionType GetConnectionType();
        string GetDeviceSerialNumber();
        void SetDeviceSerialNumber(string serialNumber);
        void VolumeUp();
        void VolumeDown();
        public string GetDeviceBluetoothAddress();
        public void SetDeviceBluetoothAddress(string bluetoothAddress);
        void SetSdkAttachedDeviceName(string sdkAttachedDeviceName);
        string GetSdkAttachedDeviceName();

        IEnumerable<IDeviceAudioSession> Sessions { get; }
        void SetDeviceSystemPath(string systemPath);
        string GetDeviceSystemPath();

        void SetDevicePid(uint pid);
        uint GetDevicePid();
    }
}
