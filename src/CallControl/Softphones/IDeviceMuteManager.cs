/*
 * Tracks active calls per plugin and takes mute changes from CCSDK, the audio mixer and plugins,
 * raising MuteChanged with a MuteEvent.
 */
using CallControl.Plugins;
using System;

namespace CallControl.Softphones
{
    public interface IDeviceMuteManager : IDisposable
    {
        event Action<MuteEvent> MuteChanged;
        
        void AddActiveCall(Guid pluginGuid, Guid callId);
        void RemoveActiveCalls(Guid pluginGuid, Guid? callId = null);
        void OnCCSDKMuteChanged(Guid pluginGuid, bool isMuted);
        void OnPluginMuteChanged(Guid pluginGuid, bool isMuted);
        void HandleCCSDKEvent(MuteEvent muteEvent);
        void HandleAudioMixerEvent(MuteEvent muteEvent);
        void HandleAudioMixerCommand(MuteEvent muteEvent);
    }
}
