/*
 * Splits call management into plugin-side notifications (ICallEventHandler) and setters keyed only
 * by call Guid (ICallStateController). ICallManager combines both and adds incoming and outgoing
 * call entry points, two events for subscribers, and registration of ISoftphoneRequestDispatcher
 * listeners.
 */
namespace CallControl.CallManager
{
    using CallControl.CallControlProvider;
    using System;

    public interface ICallEventHandler
    {
        void OnCallAccepted(Guid pluginId, Guid callId);
        void OnCallAcceptedOrDeclined(Guid pluginId, Guid callId);
        void OnCallEnded(Guid pluginId, Guid callId);
        void OnCallHeld(Guid pluginId, Guid callId);
        void OnCallUnHeld(Guid pluginId, Guid callId);
        void OnCallMuted(Guid pluginId, Guid callId, bool isMute);
    }

    /// <summary>
    /// These setters take only a call Guid, while the handler methods also name the plugin.
    /// </summary>
    public interface ICallStateController
    {
        void SetCallAccepted(Guid callId);
        void SetCallEnded(Guid callId);
        void SetCallHeld(Guid callId);
        void SetCallUnHeld(Guid callId);
    }

    public interface ICallManager : ICallEventHandler, ICallStateController
    {
        event Action<CallInfo>? CallControlEvent;
        event Action<bool> InCallStateChanged;

        /// <summary>
        /// ringtone is nullable but contactImage is not, so callers must supply an image Uri and
        /// may omit a ringtone.
        /// </summary>
        void OnIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage,
            string callDetails, Uri? ringtone);

        void OnOutgoingCall(Guid pluginId, Guid callId, string contactName);
        void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string contactName);
        void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
        void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);
        void OnPluginEndAllCalls(Guid pluginId);
    }
}
