/*
 * Receiving side of the lens control service. It has one Handle method for each ILcsClientService
 * event except Connected, plus Start, Stop and the same name and version properties.
 */
using LensControlService.LensServiceApi.Messages;
using System;

namespace CallControl.Services.LcsEventHandler
{
    public interface ILcsEventHandler : IDisposable
    {
        string AppName { get; }
        string ServiceName { get; }
        string ServiceVersion { get; }

        void Start();
        void Stop();

        void HandleServiceDisconnected();
        void HandleClientRegistered();
        void HandleDeviceList(DeviceList deviceList);
        void HandleDeviceUpdated(DeviceUpdated deviceUpdated);
        void HandleDeviceAttached(DeviceAttached deviceAttached);
        void HandleDeviceDetached(DeviceDetached deviceDetached);
        void HandleSoftphonesRegistered(SoftphonesRegistered registeredPlugins);
        void HandleSoftphoneControl(SoftphoneControl softControl);
    }
}
