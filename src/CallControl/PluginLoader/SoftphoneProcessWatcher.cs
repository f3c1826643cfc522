/*
 * Tracks which softphone types are running by mapping process names from a process event watcher
 * to SoftphoneProcessType values. It raises a started event when a type first appears and a
 * stopped event when its last process disappears. The constructor subscribes to the watcher,
 * starts it with every process name listed in the plugin info, and then replays the currently
 * running processes as start events. Both handlers share a lock-guarded set of types, so each type
 * is reported once until it stops.
 */
using CallControl.Plugins;
using CallControl.Softphones;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.PluginLoader;

public sealed class SoftphoneProcessWatcher : ISoftphoneProcessWatcher
{
    private readonly IProcessProvider processProvider;
    private readonly IProcessEventWatcher processEventWatcher;
    private readonly ILogger<SoftphoneProcessWatcher> logger;
    private readonly IEnumerable<PluginInfo> pluginsInfo;
    /// <summary>
    /// Kept as an int so Dispose can flip it atomically with Interlocked.Exchange; 1 means already
    /// disposed.
    /// </summary>
    private int disposed;

    public event Action<SoftphoneProcessType>? SoftphoneProcessStarted;
    public event Action<SoftphoneProcessType>? SoftphoneProcessStopped;

    /// <summary>
    /// Holds types rather than process names, so a type with several matching processes has a
    /// single entry; it is read and written only under softphonesLock.
    /// </summary>
    private HashSet<SoftphoneProcessType> runningSoftphones = [];
    private readonly object softphonesLock = new();

    /// <summary>
    /// Case-insensitive lookup; a name listed in a plugin's ProcessNames but missing here resolves
    /// to Unknown, and its events are ignored.
    /// </summary>
    private readonly Dictionary<string, SoftphoneProcessType> processNameToType = new(StringComparer.OrdinalIgnoreCase)
    {
        { "OneXAgentUI", SoftphoneProcessType.GaldeviaOneXAgent },
        { "Zoom", SoftphoneProcessType.Zoom },
        { "zoom.us", SoftphoneProcessType.Zoom },
        { "ms-teams", SoftphoneProcessType.Teams },
        { "msteams", SoftphoneProcessType.Teams },
        { "Teams", SoftphoneProcessType.Teams },
        { "Webex", SoftphoneProcessType.Webex },
        { "CiscoCollabHost", SoftphoneProcessType.Webex },
        { "CiscoJabber", SoftphoneProcessType.Jabber},
        { "Galdevia IX Workplace", SoftphoneProcessType.GaldeviaWorkplace }
    };

    public SoftphoneProcessWatcher(
        ILoggerFactory loggerFactory,
        IProcessProvider processProvider,
        IProcessEventWatcher processEventWatcher,
        IEnumerable<PluginInfo> pluginsInfo)
    {
        logger = loggerFactory.CreateLogger<SoftphoneProcessWatcher>();
        this.processProvider = processProvider;
        this.processEventWatcher = processEventWatcher;
        this.pluginsInfo = pluginsInfo;
        // The case-insensitive set drops duplicate names shared across plugins before they are
        // handed to the watcher.
        HashSet<string> processNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (var plugin in pluginsInfo)
        {
            foreach (var processName in plugin.ProcessNames)
            {
                processNames.Add(processName);
            }
        }

        // Set up event handlers for process start/stop events
        processEventWatcher.ProcessStarted += OnProcessStartedEvent;
        // Both handlers are attached before Start, so no event raised as soon as watching begins
        // is missed.
        processEventWatcher.ProcessStopped += OnProcessStoppedEvent;

        // Start the event-based process watcher
        processEventWatcher.Start(processNames);

        // Initialize already running softphones
        InitializeRunningSoftphones();
    }

    /// <summary>
    /// Initialize the list of already running softphones by checking current processes
    /// </summary>
    private void InitializeRunningSoftphones()
    {
        try
        {
            // This scan runs after Start, so a process seen by both the scan and the watcher
            // passes through OnProcessStartedEvent twice; the set check there raises the event
            // only once per type.
            var runningProcesses = processProvider.GetProcessesNames();

            foreach (var processName in runningProcesses)
            {
                // Simulate start event for already running processes
                OnProcessStartedEvent(processName);
            }
        }
        catch (Exception ex)
        {
            // A failed scan is only logged; the watcher stays started, and later start events
            // still fill the set.
            logger.LogError(ex, "Error initializing running softphones at startup");
        }
    }


    private void OnProcessStartedEvent(string processName)
    {
        var processType = GetSoftphoneProcessType(processName);

        if (processType == SoftphoneProcessType.Unknown)
        {
            return; // Unknown process, ignore
        }
        // The flag lets the event fire after the lock is released, so subscriber code does not run
        // while softphonesLock is held.
        bool shouldRaiseEvent = false;
        lock (softphonesLock)
        {
            // Only the first process of a type adds it; a second name mapping to the same type
            // finds it present and raises nothing.
            if (!runningSoftphones.Contains(processType))
            {
                runningSoftphones.Add(processType);
                shouldRaiseEvent = true;
            }
        }

        if (shouldRaiseEvent)
        {
            logger.LogInformation("Softphone process started: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStarted?.Invoke(processType);
        }
    }

    private void OnProcessStoppedEvent(string processName)
    {
        var processType = GetSoftphoneProcessType(processName);

        if (processType == SoftphoneProcessType.Unknown)
        {
            return; // Unknown process, ignore
        }
        bool shouldRaiseEvent = false;
        lock (softphonesLock)
        {
            if (runningSoftphones.Contains(processType))
            {
                // Queries the live process list while holding the lock; if another process of the
                // same type is still up, the type stays and no stop event fires.
                var isStillRunning = IsAnySoftphoneProcessRunning(processType);
                // Check if any other process of the same type is still running
                if (!isStillRunning)
                {
                    runningSoftphones.Remove(processType);
                    shouldRaiseEvent = true;
                }
            }
        }

        if (shouldRaiseEvent)
        {
            logger.LogInformation("Softphone process stopped: {ProcessType} ({ProcessName})", processType, processName);
            SoftphoneProcessStopped?.Invoke(processType);
        }
    }

    /// <summary>
    /// Check if any process of the specified type is currently running
    /// </summary>
    private bool IsAnySoftphoneProcessRunning(SoftphoneProcessType processType)
    {
        try
        {
            var runningProcessNames = processProvider.GetProcessesNames();

            // Find phone for the specified process type
            var phoneInfo = pluginsInfo.FirstOrDefault(p =>
                p.ProcessNames.Any(name => GetSoftphoneProcessType(name) == processType));

            // phoneInfo is the first plugin with any name that maps to processType, and only that
            // plugin's names are checked below; null means no plugin lists such a name.
            if (phoneInfo == null)
            {
                return false;
            }

            // Check if any of phone process names is running
            return phoneInfo.ProcessNames.Any(name => runningProcessNames.Contains(name));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if softphone process is running");
            // Returning false on error counts the type as stopped, so the caller removes it and
            // raises SoftphoneProcessStopped.
            return false;
        }
    }

    public IEnumerable<SoftphoneProcessType> GetRunningSoftphones()
    {
        lock (softphonesLock)
        {
            // Copied with ToList inside the lock, so callers get a snapshot they can enumerate
            // while the handlers keep changing the set.
            return runningSoftphones
                .ToList();
        }
    }

    /// <summary>
    /// Convert process name to SoftphoneType
    /// </summary>
    private SoftphoneProcessType GetSoftphoneProcessType(string softphoneProcessName)
    {
        // Null or empty names map to Unknown, which both handlers drop.
        if (string.IsNullOrEmpty(softphoneProcessName))
        {
            return SoftphoneProcessType.Unknown;
        }

        // Direct lookup using the dictionary
        if (processNameToType.TryGetValue(softphoneProcessName, out var type))
        {
            return type;
        }

        return SoftphoneProcessType.Unknown; // Default fallback
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call sees 0 and proceeds; later
        // or concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }
        // Unsubscribe from events
        processEventWatcher.ProcessStarted -= OnProcessStartedEvent;
        processEventWatcher.ProcessStopped -= OnProcessStoppedEvent;

        // Stop runs after the handlers are detached, so events the watcher raises while stopping
        // are no longer handled here.
        processEventWatcher.Stop();
        GC.SuppressFinalize(this);
    }
}
