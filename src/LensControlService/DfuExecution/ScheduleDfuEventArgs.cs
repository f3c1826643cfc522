/*
 * Carries a ScheduleDfuRequested payload through a standard event handler; the payload is fixed at
 * construction and read-only.
 */
using System;
using LensControlService.Events;

namespace LensControlService.DfuExecution
{
    public class ScheduleDfuEventArgs : EventArgs
    {
        public ScheduleDfuRequested ScheduledDfuData { get; }

        public ScheduleDfuEventArgs(ScheduleDfuRequested eventData)
        {
            ScheduledDfuData = eventData;
        }
    }
}
