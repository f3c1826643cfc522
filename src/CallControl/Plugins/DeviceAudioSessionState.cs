/*
 * Lifecycle states that an audio session reports through IDeviceAudioSession.State.
 */
namespace CallControl.Plugins
{
    public enum DeviceAudioSessionState
    {
        Active,
        Inactive,
        Expired,
    }
}
