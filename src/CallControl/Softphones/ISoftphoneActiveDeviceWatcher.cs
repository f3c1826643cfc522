/*
 * Disposable source of events reporting a softphone's current active audio device.
 */
using System;

namespace CallControl.Softphones
{
    public interface ISoftphoneActiveDeviceWatcher : IDisposable
    {
        event Action<ActiveAudioDeviceOnSoftphone>? activeAudioDeviceChanged;
    }
}
