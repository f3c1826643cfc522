/*
 * Exposes a WMI ManagementEventWatcher through IManagementEventWatcher. Each arrived event becomes
 * a ManagementEventArgs carrying the event object wrapped in ManagementBaseObjectWrapper. Start,
 * Stop and Dispose pass straight to the inner watcher.
 */
using System.Management;
using LensControlService.Interfaces;
using ManagementEventArgs = LensControlService.Interfaces.ManagementEventArgs;

namespace LensControlService.Utilities.Wrappers.EventWatcher;

using System.Runtime.Versioning;

[SupportedOSPlatform("windows")]
public class ManagementEventWatcherWrapper : IManagementEventWatcher
{
    private readonly ManagementEventWatcher watcher;

    public ManagementEventWatcherWrapper(ManagementEventWatcher watcher)
    {
        this.watcher = watcher;
        // Hooked once at construction so events raised after Start are forwarded.
        this.watcher.EventArrived += this.OnEventArrived;
    }

    public event EventHandler<ManagementEventArgs>? EventArrived;

    private void OnEventArrived(object sender, EventArrivedEventArgs e)
    {
        var managementObjectWrapper = new ManagementBaseObjectWrapper(e.NewEvent);
        // Subscribers receive this wrapper as the sender, not the inner watcher.
        this.EventArrived?.Invoke(this, new ManagementEventArgs(managementObjectWrapper));
    }

    public void Start()
    {
        this.watcher.Start();
    }

    public void Stop()
    {
        this.watcher.Stop();
    }

    public void Dispose()
    {
        this.watcher.Dispose();
    }
}
