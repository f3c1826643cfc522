/*
 * Contract for a loaded, disposable softphone plugin with both a Guid and an int identifier. After
 * Initialize it raises events for call progress, mixer mute and device changes. Its Send methods
 * mirror ISoftphoneRequestDispatcher but omit the plugin Guid, because the instance itself is the
 * target.
 */
using CallControl.CallControlProvider;
using System;

namespace CallControl.Plugins
{
    public interface IPlugin : IDisposable
    {
        Guid PluginGuid { get; }
        int PluginId { get; }
        string PluginName { get; }
        string PluginVersion { get; }
        bool Initialize();

        event Action<Guid, Guid>? MixerMuted;
        event Action<Guid, Guid>? MixerUnmuted;
        event Action<Guid, Guid>? IncomingCallRinging;
        event Action<Guid, Guid>? OutgoingCallStarted;
        event Action<Guid, Guid>? CallAccepted;
        event Action<Guid, Guid>? CallAcceptedOrDeclined;
        event Action<Guid, Guid>? CallHeld;
        event Action<Guid, Guid>? CallResumed;
        event Action<Guid, Guid>? CallEnded;
        event Action<Guid, Guid>? EndCallConfirmationShowed;
        event Action<Guid>? AllCallsEnded;
        event Action<PluginSelectedDevice>? DeviceSelected;
        /// <summary>
        /// Carries a Guid and two bool flags.
        /// </summary>
        event Action<Guid, bool, bool>? StatusChanged;
        event Action<Guid, IDevice>? DeviceReset;
        event Action<Guid, IDevice>? DeviceActivated;
        /// <summary>
        /// Requests a device by SupportedDeviceConnectionType, for example USB or All.
        /// </summary>
        event Action<Guid, SupportedDeviceConnectionType>? ActiveDeviceRequested;
        string PluginActiveDeviceName { get; }
        /// <summary>
        /// Returns bool, so a device the plugin does not take can be reported back to the caller.
        /// </summary>
        bool SetActiveDevice(IDevice dev);
        void ResetActiveDevice();
        void SendSetMuteRequest(bool isMute);
        void SendAnswerCallRequest(Guid callId);
        void SendEndCallRequest(Guid callId);
        void SendHoldCallRequest(Guid callId);
        void SendFlashRequest(Guid callId);
        void SendRejectCallRequest(Guid callId);
        void SendResumeCallRequest(Guid callId);
    }
}
