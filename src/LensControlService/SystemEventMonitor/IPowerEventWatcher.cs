using System;

namespace LensControlService.SystemEventMonitor
{
    /// <summary>
    /// Platform-neutral view of system sleep, resume and power status changes.
    /// </summary>
    public interface IPowerEventWatcher
    {
        /// <summary>
        /// Occurs when the system is about to enter sleep mode.
        /// </summary>
        public event EventHandler SystemSleeping;

        /// <summary>
        /// Occurs when the system has resumed from sleep mode.
        /// </summary>
        public event EventHandler SystemResuming;

        /// <summary>
        /// Occurs when the power status changes while the system stays awake; carries no details.
        /// </summary>
        public event EventHandler PowerStatusChanged;
    }
}
