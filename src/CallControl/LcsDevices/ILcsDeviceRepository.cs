/*
 * Holds the device set reported by the lens control service. SetDevices loads a whole DeviceList,
 * while Add, Remove and Update each apply a single attach, detach or update message.
 */
using LensControlService.LensServiceApi.Messages;
using System.Collections.Generic;

namespace CallControl.LcsDevices
{
    public interface ILcsDeviceRepository
    {
        bool Any();
        IEnumerable<Device> GetDevices();
        void Reset();
        void SetDevices(DeviceList deviceList);
        void AddDevice(DeviceAttached deviceAttached);
        void RemoveDevice(DeviceDetached deviceDetached);
        void UpdateDevice(DeviceUpdated deviceUpdated);
    }
}
