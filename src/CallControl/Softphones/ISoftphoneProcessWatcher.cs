/*
 * Reports softphone processes starting and stopping by SoftphoneProcessType, and lists the ones
 * running now.
 */
using System;
using System.Collections.Generic;

namespace CallControl.Softphones
{
    public interface ISoftphoneProcessWatcher : IDisposable
    {
        event Action<SoftphoneProcessType>? SoftphoneProcessStarted;
        event Action<SoftphoneProcessType>? SoftphoneProcessStopped;
        IEnumerable<SoftphoneProcessType> GetRunningSoftphones();
    }
}
