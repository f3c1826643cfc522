/*
 * Keeps a camera control application supervised through IAppMonitor, and keeps an audio Windows
 * service in the wanted state. Initialize reads the camera setting, finds the install path,
 * registers the app with the monitor, subscribes to its stop event and starts monitoring.
 * SessionStarted, AppSettingsChanged, RestartMIRIVO and OnAppStopped all lead into
 * StartCameraControlIfEnabled, which launches the app only while monitoring is on and the setting
 * is true. Nothing starts before Initialize finds the app or after Stop. The audio calls go
 * through SetAudioServiceState, which changes the start mode through WMI and starts or stops the
 * service through the service controller.
 */
using System.Management;
using System.ServiceProcess;
using LensControlService.BraroRa;
using LensControlService.Interfaces;
using LensControlService.MtrSettings.Monitor;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

/// <summary>
/// Keeps the MIRIVO camera control plugin running in the Teams Rooms session while the RoomControlPlugin setting is on,
/// and the E70 audio service enabled and running while the audio service should be on.
/// </summary>
public sealed class MtrAppManager : IMtrAppManager
{
    // The publisher whose Authenticode signature the plugin must carry
    private const string MIRIVOPublisher = "IXVEVO Inc.";

    private readonly ILogger<MtrAppManager> logger;
    private readonly IAppMonitor appMonitor;
    private readonly IMtrSettingsRepository repository;
    private readonly IServiceControllerWrapper serviceController;
    /// <summary>
    /// This is the last known value of the camera control setting, and StartCameraControlIfEnabled
    /// checks it before each launch.
    /// </summary>
    private bool cameraControlEnabled;
    /// <summary>
    /// True only from a successful Initialize, with the app found, until Stop. It guards the start,
    /// stop-on-disable and restart calls.
    /// </summary>
    private bool monitoring;

    public MtrAppManager(ILogger<MtrAppManager> logger, IAppMonitor appMonitor, IMtrSettingsRepository repository,
        IServiceControllerWrapper serviceController)
    {
        this.logger = logger;
        this.appMonitor = appMonitor;
        this.repository = repository;
        this.serviceController = serviceController;
    }

    public void Initialize(IEnumerable<Setting> mtrSettings)
    {
        // A missing setting and a null ValueBool both leave camera control off.
        cameraControlEnabled = mtrSettings.FirstOrDefault(s => s.Name == MtrSettingsConstants.SettingCameraControl)?.ValueBool ?? false;

        var appPath = repository.GetCameraControlInstallPath();
        // With no install path, monitoring stays false, so later start requests, restarts and
        // disables do nothing.
        if (string.IsNullOrEmpty(appPath))
        {
            logger.LogInformation("{App} is not installed", MtrSettingsConstants.MIRIVOInstallKeyDisplayName);
            return;
        }

        // The install path is split into a file name and a folder, and ?? turns a null folder (a
        // root path) into an empty location.
        appMonitor.Initialize([new AppDetails
        {
            FileName = Path.GetFileName(appPath),
            FileLocation = Path.GetDirectoryName(appPath) ?? string.Empty,
            Arguments = string.Empty,
            Manufacturer = MIRIVOPublisher,
            StartMode = ApplicationStartMode.OnKiosk | ApplicationStartMode.OnAdmin | ApplicationStartMode.SingleInstance
        }]);
        // Each stop the monitor reports comes back through OnAppStopped, which relaunches the app
        // if it is still enabled.
        appMonitor.EvtAppStopped += OnAppStopped;
        appMonitor.StartMonitoring();
        monitoring = true;

        StartCameraControlIfEnabled();
    }

    public void SessionStarted()
    {
        StartCameraControlIfEnabled();
    }

    public void AppSettingsChanged(string settingName, object newValue)
    {
        if (settingName != MtrSettingsConstants.SettingCameraControl)
        {
            return;
        }

        // This accepts a boxed bool or its text form, and anything else, null included, counts as
        // off. For example, "True" parses to true, and "yes" fails to parse, giving false.
        cameraControlEnabled = newValue is bool enabled ? enabled : bool.TryParse(newValue?.ToString(), out enabled) && enabled;
        if (cameraControlEnabled)
        {
            StartCameraControlIfEnabled();
        }
        else if (monitoring)
        {
            // The setting is already false here, so if the monitor reports this stop, OnAppStopped
            // does not relaunch the app.
            appMonitor.StopApplication(MtrSettingsConstants.MIRIVOExecutableName);
        }
    }

    public void RestartMIRIVO()
    {
        if (!monitoring)
        {
            return;
        }

        logger.LogInformation("Restarting {App}", MtrSettingsConstants.MIRIVOExecutableName);
        // The start still depends on the setting, so a restart with camera control off only stops
        // the app.
        appMonitor.StopApplication(MtrSettingsConstants.MIRIVOExecutableName);
        StartCameraControlIfEnabled();
    }

    public void HandleAudioServiceStatus(bool audioServiceEnabled, bool osServiceEnabled, bool serviceRunning)
    {
        // This acts only when the wanted state differs from the observed one, which is enabled in
        // Windows and running. For example, wanted true, enabled true and running false gives true
        // != false, so the service is started.
        if (audioServiceEnabled != (osServiceEnabled && serviceRunning))
        {
            SetAudioServiceState(audioServiceEnabled);
        }
    }

    public void HandleAudioServiceEnabled(bool audioServiceEnabled)
    {
        // The wanted state is applied without a comparison, and SetAudioServiceState skips the
        // steps already in place.
        SetAudioServiceState(audioServiceEnabled);
    }

    public void Stop()
    {
        // Unsubscribe before stopping, because monitoring is still true until the next lines. A
        // stop reported during shutdown would otherwise call StartApplications.
        appMonitor.EvtAppStopped -= OnAppStopped;
        appMonitor.Stop();
        monitoring = false;
    }

    private void StartCameraControlIfEnabled()
    {
        if (monitoring && cameraControlEnabled)
        {
            appMonitor.StartApplications();
        }
    }

    private void OnAppStopped(AppDetails appDetails)
    {
        logger.LogInformation("{App} stopped", appDetails.FileName);
        StartCameraControlIfEnabled();
    }

    private void SetAudioServiceState(bool enabled)
    {
        try
        {
            // The service is matched by exact, case-sensitive name, and its absence is logged as
            // information, not as an error.
            var service = serviceController.GetServices().FirstOrDefault(s => s.ServiceName == MtrAudioServiceWatcher.AudioServiceName);
            if (service == null)
            {
                logger.LogInformation("{Service} is not installed", MtrAudioServiceWatcher.AudioServiceName);
                return;
            }

            // This is the WMI Win32_Service object for the same name, and its ChangeStartMode
            // method sets how Windows starts the service.
            using var serviceObject = new ManagementObject($"Win32_Service.Name=\"{service.ServiceName}\"");
            if (enabled)
            {
                // A disabled service cannot start, so its start mode becomes Automatic before
                // Start, and a Manual service keeps its mode.
                if (service.StartType == ServiceStartMode.Disabled)
                {
                    serviceObject.InvokeMethod("ChangeStartMode", ["Automatic"]);
                }

                if (service.Status != ServiceControllerStatus.Running)
                {
                    logger.LogInformation("Starting {Service}", service.ServiceName);
                    service.Start();
                }
            }
            else
            {
                // Disabling reverses the enable order: the service is stopped first, then its
                // start mode is set to Disabled.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    logger.LogInformation("Stopping {Service}", service.ServiceName);
                    service.Stop();
                }

                if (service.StartType != ServiceStartMode.Disabled)
                {
                    serviceObject.InvokeMethod("ChangeStartMode", ["Disabled"]);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as missing rights or a WMI error, is logged and swallowed, so
            // callers never see it.
            logger.LogError(ex, "Failed to {Action} the E70 audio service", enabled ? "enable" : "disable");
        }
    }
}
