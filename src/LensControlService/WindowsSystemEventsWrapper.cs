using LensControlService.SystemEventMonitor;
using Microsoft.Win32;

/// <summary>
/// Wrapper class to decouple access to SystemEvents from WindowsPowerEventWatcher for unit testing purposes.
/// </summary>
public class WindowsSystemEventsWrapper : ISystemEvents
{
    /// <summary>
    /// Each instance adds its own handler to the static SystemEvents.PowerModeChanged, so every
    /// instance forwards every change.
    /// </summary>
    public WindowsSystemEventsWrapper()
    {
        SystemEvents.PowerModeChanged += HandlePowerModeChanged;
    }

    private void HandlePowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Forwards the original sender and arguments unchanged.
        PowerModeChanged?.Invoke(sender, e);
    }

    ~WindowsSystemEventsWrapper()
    {
        SystemEvents.PowerModeChanged -= HandlePowerModeChanged;
    }

    /// <summary>
    /// Event that fires when the system is about to enter a new power state, forwarding SystemEvents.PowerModeChanged event.
    /// </summary>
    public event PowerModeChangedEventHandler PowerModeChanged;
}
