/*
 * Declares a watcher that runs under a cancellation token until stopped and raises
 * OnAudioServiceStatus with two flags.
 */
using System;
using System.Threading;

namespace LensControlService.MtrSettings
{
    public interface IMtrAudioServiceWatcher
    {
        event Action<bool, bool>? OnAudioServiceStatus;

        void Start(CancellationToken cancellationToken);

        void Stop();
    }
}
