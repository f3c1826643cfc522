using LensControlService.Interfaces;
using LensControlService.Interfaces.Validation;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using ManagementEventArgs = LensControlService.Interfaces.ManagementEventArgs;

namespace LensControlService.MtrSettings.Monitor;

/// <summary>
/// System.Management (WMI) only works on Windows, so every member is marked Windows-only for the
/// platform analyzer.
/// </summary>
[SupportedOSPlatform("windows")]
public class AppMonitor : IAppMonitor, IDisposable
{
    private readonly ILogger<AppMonitor> logger;
    private readonly List<AppDetails> appsToMonitor = new List<AppDetails>(); // List to maintain all the application that gets added for monitoring.
    private readonly IMtrUserSessionHelper mtrUserSessionHelper;
    private readonly IAppLauncher appLauncher;
    private readonly ISignatureValidation signatureValidation;
    private IManagementEventWatcher? addedProcessWatcher; // Watcher will  notify when new process got created.
    private IManagementEventWatcher? deletedProcessWatcher; // Watcher will notify when existing process got Terminated.
    /// <summary>
    /// The raw WMI watchers live as long as this object. StartMonitoring wraps them anew after each
    /// Stop, and Dispose disposes them directly.
    /// </summary>
    private readonly ManagementEventWatcher addedWatcher;
    private readonly ManagementEventWatcher deletedWatcher;
    private readonly Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory;
    private bool disposedValue;
    /// <summary>
    /// Guards reads of appsToMonitor and ProcessId writes in the start/stop methods and in
    /// IsMonitoredApp, which runs from WMI event callbacks.
    /// </summary>
    readonly object startStopAppsSync = new object();

    public event Action<AppDetails>? EvtAppPreExists
    {
        add { }
        remove { }
    }

    public event Action<AppDetails> EvtAppStarted;

    public event Action<AppDetails> EvtAppStopped;

    public AppMonitor(
        ILogger<AppMonitor> logger,
        IMtrUserSessionHelper mtrUserSessionHelper,
        IAppLauncher appLauncher,
        ISignatureValidation signatureValidation,
        Func<ManagementEventWatcher, IManagementEventWatcher> watcherFactory)
    {
        this.logger = logger;
        this.mtrUserSessionHelper = mtrUserSessionHelper;
        this.appLauncher = appLauncher;
        this.signatureValidation = signatureValidation;
        this.watcherFactory = watcherFactory;
        // Win32_ProcessStopTrace doesn't give the details of process that was started really fast.
        addedWatcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceCreationEvent", new TimeSpan(0, 0, 1), "TargetInstance isa \"Win32_Process\""));
        // Both queries poll every second (WITHIN 1), so a process that starts and ends between two
        // polls may raise neither event.
        deletedWatcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceDeletionEvent", new TimeSpan(0, 0, 1), "TargetInstance isa \"Win32_Process\""));
    }

    /// <summary>
    /// This method will get application collection from IPC server for further process.
    /// </summary>
    /// <param name="appDetailsCollection">Application details which will get used for registering the Create and Stop watcher.</param>
    public void Initialize(IReadOnlyCollection<AppDetails> appDetailsCollection)
    {
        logger.LogInformation("Process monitoring Initialize() method called.");

        // A null or empty collection leaves the list unchanged. Each non-empty call appends, so
        // repeated calls keep duplicates.
        if (appDetailsCollection == null || appDetailsCollection.Count == 0)
        {
            return;
        }

        appsToMonitor.AddRange(appDetailsCollection);
    }

    /// <summary>
    /// Starting the register watcher with public event handler(CheckAddedProcess and CheckDeletedProcess).
    /// </summary>
    public void StartMonitoring()
    {
        // If either wrapper is set, monitoring is already running, and returning here keeps
        // handlers from being subscribed twice. Stop clears both so monitoring can start again.
        if (addedProcessWatcher != null || deletedProcessWatcher != null || addedWatcher == null || deletedWatcher == null)
        {
            return;
        }

        logger.LogInformation("StartMonitoring()");

        // Gets trigger when new process gets started.
        addedProcessWatcher = watcherFactory(addedWatcher);
        // Handlers are attached before either watcher starts, so no event arrives without a
        // subscriber.
        addedProcessWatcher.EventArrived += CheckAddedProcess;

        // Gets trigger when new process gets stopped.
        deletedProcessWatcher = watcherFactory(deletedWatcher);
        deletedProcessWatcher.EventArrived += CheckDeletedProcess;

        // Starting the monitoring.
        addedProcessWatcher.Start();
        deletedProcessWatcher.Start();
    }

    /// <summary>
    /// This method will be used to stop WMI watcher.
    /// </summary>
    public void Stop()
    {
        logger.LogInformation("Process monitoring Stop() method called.");

        addedProcessWatcher?.Stop();
        addedProcessWatcher?.Dispose();
        // Clearing the field lets a later StartMonitoring build new wrappers around the same raw
        // watchers.
        addedProcessWatcher = null;

        deletedProcessWatcher?.Stop();
        deletedProcessWatcher?.Dispose();
        deletedProcessWatcher = null;

        logger.LogInformation("Stopped the process start and stop watcher.");
    }

    /// <summary>
    /// To start all the installed applications excluding those applications which are already running.
    /// </summary>
    public void StartApplications()
    {
        // An admin session starts OnAdmin apps and any other named user starts OnKiosk apps. With
        // no active non-remote session the name is empty, so only System apps start.
        bool isAdmin = mtrUserSessionHelper.IsActiveSessionAdmin(out int sessionId, out string username);
        logger.LogInformation("Current user '{Username}' admin role is {Admin}", username, isAdmin);

        if (isAdmin)
        {
            StartApplications(ApplicationStartMode.OnAdmin, sessionId);
        }
        else if (!string.IsNullOrEmpty(username))
        {
            StartApplications(ApplicationStartMode.OnKiosk, sessionId);
        }
        else
        {
            StartApplications(ApplicationStartMode.System, sessionId);
        }
    }

    /// <summary>
    /// To start all the installed applications excluding those applications which are already running.
    /// </summary>
    private void StartApplications(ApplicationStartMode startMode, int sessionId)
    {
        logger.LogInformation("Starting {Mode} apps", startMode.ToString());

        lock (startStopAppsSync)
        {
            // Apps flagged System start in every mode; others start only when their StartMode
            // includes the current mode flag.
            var appsToStart = appsToMonitor.FindAll(x => x.StartMode.HasFlag(ApplicationStartMode.System) || x.StartMode.HasFlag(startMode));

            logger.LogDebug("Starting {AppsToStart} apps on StartApplications", appsToStart.Count);

            appsToStart.ForEach(n =>
            {
                if (string.IsNullOrEmpty(n.FileLocation) || string.IsNullOrEmpty(n.FileName))
                {
                    logger.LogDebug("Skipping app with null FileLocation or FileName");
                    return; // Skip apps with null values
                }

                string filePath = Path.Combine(n.FileLocation, n.FileName);
                // A missing Manufacturer is checked as an empty string. An app failing the
                // signature check is skipped, not launched.
                if (!signatureValidation.VerifyAuthenticodeSignature(filePath!, n.Manufacturer ?? string.Empty))
                {
                    logger.LogDebug("Not starting {FileName} as it failed the Authenticode signature check.", n.FileName);
                    return;
                }

                logger.LogDebug("Starting app {FileName}", n.FileName);

                int processId = appLauncher.Start(n, sessionId, false);
                // Only a non-negative id from the launcher replaces ProcessId, so a failed launch
                // keeps the previously recorded id.
                if (processId > -1)
                {
                    n.ProcessId = processId;
                }
            });
        }
    }

    /// <summary>
    /// To stop the application which was listed for automatic restart and monitoring.
    /// </summary>
    public void StopApplication(string fileName)
    {
        lock (startStopAppsSync)
        {
        logger.LogDebug("Stopping {Filename} apps on StopApplication", fileName);

            // Matches the first entry whose FileName equals fileName exactly (ordinal,
            // case-sensitive).
            AppDetails? app = appsToMonitor.FirstOrDefault(x => x.FileName != null && x.FileName.Equals(fileName));
            if (app != null && !string.IsNullOrEmpty(app.FileName))
            {
                int processId = app.ProcessId;
                // Zero or negative means no id was recorded for this entry, so the running process
                // is looked up by file name.
                if (processId <= 0)
                {
                    processId = appLauncher.GetProcessId(app.FileName);
                }

                appLauncher.Terminate(processId);
            }
        }
    }

    /// <summary>
    /// To stop all the launched and monitored applications.
    /// </summary>
    public void StopApplications()
    {
        lock (startStopAppsSync)
        {
            logger.LogDebug("Stopping {AppstomonitorCount} apps on StopApplications", appsToMonitor.Count);

            // Terminates each entry by its stored ProcessId as-is, without the by-name lookup
            // StopApplication does.
            appsToMonitor.ForEach(n => appLauncher.Terminate(n.ProcessId));
        }
    }

    /// <summary>
    /// This event handler is being invoked once the new process created for our case the tracking for only the upgraded Registered application.
    /// </summary>
    /// <param name="sender">Private object.</param>
    /// <param name="e">Process event Args which consist of ProcessName and ProcessId.</param>
    public void CheckAddedProcess(object? sender, ManagementEventArgs e)
    {
        AppDetails? appDetails = IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));

        if (appDetails != null)
        {
            // Raised after IsMonitoredApp has released startStopAppsSync, so handlers never run
            // while holding the lock.
            EvtAppStarted?.Invoke(appDetails);
        }
    }

    /// <summary>
    /// This event handler is being invoked once the registered application got terminated.
    /// </summary>
    /// <param name="sender">Private object.</param>
    /// <param name="e">Process event Args which consist of ProcessName and ProcessId.</param>
    public void CheckDeletedProcess(object? sender, ManagementEventArgs e)
    {
        AppDetails? appDetails = IsMonitoredApp(e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance"));

        if (appDetails != null)
        {
            EvtAppStopped?.Invoke(appDetails);
        }
    }

    /// <summary>
    /// To check the application whether is it need to get monitored are not.
    /// </summary>
    /// <param name="process">It will have process event which got captured for New process Creation and Termination.</param>
    /// <returns>Details of the process when it is monitored, otherwise null.</returns>
    private AppDetails? IsMonitoredApp(IManagementBaseObject? process)
    {
        if (process == null)
        {
            return null;
        }
        var procName = process.GetPropertyValue("Name");
        var path = process.GetPropertyValue("ExecutablePath");
        var id = process.GetPropertyValue("ProcessId");
        // An absent or unparsable SessionId leaves sessionId at 0.
        int.TryParse(process.GetPropertyValue("SessionId"), out int sessionId);

        lock (startStopAppsSync)
        {
            // Matching is by substring, ignoring case: process "app.exe" matches a monitored
            // FileName "myapp.exe". A missing name or process id means no match.
            if (string.IsNullOrEmpty(procName) || string.IsNullOrEmpty(id) || !appsToMonitor.Any(x => x.FileName != null && x.FileName.Contains(procName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return null;
            }

            // A new object built from the WMI data is returned. The monitored entries, including
            // their ProcessId, are left unchanged.
            return new AppDetails
            {
                FileName = procName,
                FileLocation = Path.GetDirectoryName(path),
                ProcessId = int.Parse(id),
                SessionId = sessionId
            };
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue makes repeated Dispose calls no-ops. Only the managed watchers and
        // wrappers need releasing.
        if (!disposedValue)
        {
            if (disposing)
            {
                // dispose managed state (managed objects)
                addedProcessWatcher?.Dispose();
                deletedProcessWatcher?.Dispose();
                addedWatcher?.Dispose();
                deletedWatcher?.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
