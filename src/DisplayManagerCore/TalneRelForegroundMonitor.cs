using System;
using System.Threading;

namespace DisplayManagerCore
{
    /// <summary>
    /// Runs on the "ForegroundWatcher" STA thread until disposed. Foreground-window tracking needs a Windows
    /// WinEvent hook, and nothing in the display manager reads a result of it, so here it only keeps its thread.
    /// </summary>
    public class TalneRelForegroundMonitor : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public void Run()
        {
            // Blocks the caller until Dispose sets the event. The event is never reset, so Run
            // after Dispose returns at once.
            _stop.WaitOne();
        }

        public void Dispose()
        {
            _stop.Set();
        }
    }
}
