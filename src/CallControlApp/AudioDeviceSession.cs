/*
 * Adapts an NAudio session control to IDeviceAudioSession, reporting its mapped state and owning
 * process ID.
 */
using CallControl.Plugins;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace CallControlApp
{
    /// <summary>
    /// An audio session of a Windows audio endpoint.
    /// </summary>
    public class AudioDeviceSession(AudioSessionControl sessionControl) : IDeviceAudioSession
    {
        /// <summary>
        /// Active and inactive map across directly; every other state, such as expired, becomes
        /// Expired.
        /// </summary>
        public DeviceAudioSessionState State => sessionControl.State switch
        {
            AudioSessionState.AudioSessionStateActive => DeviceAudioSessionState.Active,
            AudioSessionState.AudioSessionStateInactive => DeviceAudioSessionState.Inactive,
            _ => DeviceAudioSessionState.Expired,
        };

        public uint GetProcessID => sessionControl.GetProcessID;
    }
}
