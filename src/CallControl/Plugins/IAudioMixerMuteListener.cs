/*
 * Mixer mute callback keyed by friendly name; IDevice.SetActivated receives one.
 */
namespace CallControl.Plugins
{
    public interface IAudioMixerMuteListener
    {
        public void OnAudioMixerMuteChanged(string devFriendlyName, bool isMute);
    }
}
