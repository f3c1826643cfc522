/*
 * Contract for forwarding softphone call-control requests to a listener; every request names the
 * target plugin by Guid, and all but mute also carry a call Guid.
 */
using System;

namespace CallControl.CallControlProvider
{
    public interface ISoftphoneRequestDispatcher
    {
        /// <summary>
        /// Mute targets the plugin as a whole, so it takes no call identifier.
        /// </summary>
        void SendSetMuteRequest(Guid pluginId, bool isMuted);
        void SendAnswerCallRequest(Guid pluginId, Guid callId);
        void SendEndCallRequest(Guid pluginId, Guid callId);
        void SendHoldCallRequest(Guid pluginId, Guid callId);
        void SendFlashRequest(Guid pluginId, Guid callId);
        void SendResumeCallRequest(Guid pluginId, Guid callId);
        void SendRejectCallRequest(Guid pluginId, Guid callId);
    }
}
