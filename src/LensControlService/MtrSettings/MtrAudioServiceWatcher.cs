/*
 * Watches one Windows service through a WMI modification-event query and reports its state. Start
 * creates the watcher from the factory and hooks ReportStatus to each change. On a background task
 * it then reports once and runs the watcher until the token is cancelled or Stop is called.
 * ReportStatus reads the service again through the service controller and raises
 * OnAudioServiceStatus with (enabled in Windows, running).
 */
using System.ServiceProcess;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

/// <summary>
/// Reports whether the E70 audio service is enabled in Windows and running, at start and on each change of the service.
/// </summary>
public sealed class MtrAudioServiceWatcher : IMtrAudioServiceWatcher
{
    // The Windows service of the E70 audio service product (the name the product is listed under, see WindowsRegistrySystemDatabase)
    public const string AudioServiceName = "E70 Audio Service";

    /// <summary>
    /// WMI polls every 5 seconds for changes to the Win32_Service instance with exactly this name,
    /// so a change can be reported up to about that long after it happens.
    /// </summary>
    private const string ServiceQuery =
        "SELECT * FROM __InstanceModificationEvent WITHIN 5 WHERE TargetInstance ISA 'Win32_Service' AND " +
        "TargetInstance.Name = '" + AudioServiceName + "'";

    private readonly ILogger<MtrAudioServiceWatcher> logger;
    private readonly IServiceStatusWatcherFactory serviceStatusWatcherFactory;
    private readonly IServiceControllerWrapper serviceController;
    /// <summary>
    /// This stays null until Start, so Stop before Start does nothing.
    /// </summary>
    private IServiceStatusWatcher? serviceStatusWatcher;

    public MtrAudioServiceWatcher(ILogger<MtrAudioServiceWatcher> logger,
        IServiceStatusWatcherFactory serviceStatusWatcherFactory, IServiceControllerWrapper serviceController)
    {
        this.logger = logger;
        this.serviceStatusWatcherFactory = serviceStatusWatcherFactory;
        this.serviceController = serviceController;
    }

    public event Action<bool, bool>? OnAudioServiceStatus;

    public void Start(CancellationToken cancellationToken)
    {
        serviceStatusWatcher = serviceStatusWatcherFactory.CreateServiceStatusWatcher("E70 audio service", ServiceQuery);
        // The event's argument is ignored, and each change triggers a fresh read, so both reported
        // values come from one lookup.
        serviceStatusWatcher.ServiceStatusChanged += _ => ReportStatus();
        Task.Run(async () =>
        {
            // The first report comes before waiting for events, so subscribers learn the state
            // even if the service never changes.
            ReportStatus();
            await serviceStatusWatcher.RunAsync(cancellationToken);
        }, cancellationToken);
    }

    public void Stop()
    {
        serviceStatusWatcher?.Stop();
    }

    private void ReportStatus()
    {
        try
        {
            var service = serviceController.GetServices().FirstOrDefault(s => s.ServiceName == AudioServiceName);
            // A missing service reports (false, false), and a Manual or Automatic start type
            // counts as enabled.
            var osServiceEnabled = service != null && service.StartType != ServiceStartMode.Disabled;
            var serviceRunning = service?.Status == ServiceControllerStatus.Running;
            logger.LogInformation("E70 audio service enabled: {Enabled}, running: {Running}", osServiceEnabled, serviceRunning);
            // Handlers run on whatever thread reports the change, not on the thread that called
            // Start.
            OnAudioServiceStatus?.Invoke(osServiceEnabled, serviceRunning);
        }
        catch (Exception ex)
        {
            // On failure nothing is raised, so subscribers keep the last state they were given.
            logger.LogError(ex, "Failed to read the E70 audio service status");
        }
    }
}
