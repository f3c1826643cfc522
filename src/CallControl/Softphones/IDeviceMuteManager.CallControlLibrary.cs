using System;

namespace CallControl.Softphones
{
    /// <summary>
    /// Singleton pub–sub registry for global mute state. Multiple <see cref="ICallManager"/> implementations (one per
    /// <see cref="IPluginManager"/> plugin WebSocket) call into this and subscribe to it; do not register a separate instance per plugin.
    /// </summary>
    public interface IDeviceMuteManager
    {
        /// <summary>
        /// Fires when mute state synchronization is detected (broadcast to all subscribers).
        /// </summary>
        event Action<MuteEvent>? MuteChanged;

        /// <summary>
        /// Called when CCSDK notifies of mute state change
        /// </summary>
        void OnCCSDKMuteChanged(Guid pluginGuid, bool isMuted);

        /// <summary>
        /// Called when plugin notifies of mute state change
        /// </summary>
        void OnPluginMuteChanged(Guid pluginGuid, bool isMuted);

        /// <summary>
        /// Registers a new active call in the mute manager so it can be correlated with
        /// subsequent mute events.
        /// </summary>
        /// <param name="pluginGuid">The plugin instance GUID that owns the call.</param>
        /// <param name="callId">Unique identifier of the new call.</param>
        void AddActiveCall(Guid pluginGuid, Guid callId);

        /// <summary>
        /// Removes all active calls associated with the specified plugin instance.
        /// Or removes a specific active call if <paramref name="callId"/> is specified.
        /// </summary>
        /// <param name="pluginGuid">The plugin instance GUID whose calls should be removed.</param>
        /// <param name="callId">Optional identifier of a specific call to remove.</param>
        void RemoveActiveCalls(Guid pluginGuid, Guid? callId = null);
    }
}
