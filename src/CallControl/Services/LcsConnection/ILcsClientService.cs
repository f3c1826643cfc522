/*
 * Client for the lens control service. Start and Stop manage the link, and the Send methods push
 * call events, in-call state, softphone registration and status, and ask for the device list. Its
 * events report connection changes and incoming messages; AppSessionId is nullable.
 */
using LensControlService.LensServiceApi.Messages;
using System;

namespace CallControl.Services.LcsConnection
{
    public interface ILcsClientService : IDisposable
    {
        string AppName { get; }
        string ServiceName { get; }
        string ServiceVersion { get; }
        string? AppSessionId { get; }
        bool IsConnected { get; }
        void Start();
        void Stop();

        // Send methods
        void SendCallEvent(CallEvent callEvent);
        void SendInCallState(bool isInCall);
        /// <summary>
        /// Returns nothing; in this interface a DeviceList reaches callers only through the
        /// DeviceListReceived event.
        /// </summary>
        void SendGetDeviceList();

        void SendRegisterSoftphones(RegisterSoftphones softphones);
        void SendSoftphoneStatus(SoftphoneStatus status);

        // Events
        event Action? Connected;
        event Action? Disconnected;
        event Action? ClientRegistered;
        event Action<DeviceList>? DeviceListReceived;
        event Action<DeviceUpdated>? DeviceUpdatedReceived;
        event Action<DeviceAttached>? DeviceAttachedReceived;
        event Action<DeviceDetached>? DeviceDetachedReceived;
        event Action<SoftphonesRegistered>? SoftphonesRegisteredReceived;
        event Action<SoftphoneControl>? SoftphoneControlReceived;
    }
}
