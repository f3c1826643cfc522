/*
 * Origin of a mute change, letting handlers tell the sources apart.
 */
namespace CallControl.Softphones
{
    public enum MuteEventSource
    {
        CCSDK,
        AudioMixer,
        Plugin,
        CheckMuteState
    }
}
