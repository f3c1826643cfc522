using Microsoft.Win32;

namespace LensControlService.SystemEventMonitor
{
    /// <summary>
    /// Wrapper interface for accessing power mode change events.
    /// Enables dependency injection and improves testability.
    /// </summary>
    public interface ISystemEvents
    {
        /// <summary>
        /// Event that fires when the system is about to enter a new power state, forwarding SystemEvents.PowerModeChanged event.
        /// </summary>
        event PowerModeChangedEventHandler PowerModeChanged;
    }
}
