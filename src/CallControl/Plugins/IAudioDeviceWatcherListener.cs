/*
 * Callbacks for changes of the system default render or capture device.
 */
namespace CallControl.Plugins
{
    public interface IAudioDeviceWatcherListener
    {
        void OnDefaultAudioRenderChanged();
        void OnDefaultAudioCaptureChanged();
    }
}
