/*
 * Start takes the process names to watch; ProcessStarted and ProcessStopped then report those
 * names until Stop.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Utilities
{
    public interface IProcessEventWatcher : IDisposable
    {
        event Action<string>? ProcessStarted;
        event Action<string>? ProcessStopped;

        void Start(IEnumerable<string> processNames);
        void Stop();
    }
}
