/*
 * Reports starts and stops of named processes. Start replaces any running watchers with two WMI
 * event watchers, one on process start traces and one on stop traces, and keeps a case-insensitive
 * set of names to filter by. Each arriving name is cut to its file name without extension and
 * raised through ProcessStarted or ProcessStopped only if it is in the set. Stop and Dispose tear
 * both watchers down under the same lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace CallControl.Utilities
{
    /// <summary>
    /// Raises the start and stop of the watched processes from the WMI process traces.
    /// </summary>
    public class WmiProcessEventWatcher(ILogger<WmiProcessEventWatcher> logger) : IProcessEventWatcher
    {
        private readonly object watcherLock = new();
        private HashSet<string> processNames = new(StringComparer.OrdinalIgnoreCase);
        private ManagementEventWatcher? startWatcher;
        private ManagementEventWatcher? stopWatcher;

        public event Action<string>? ProcessStarted;
        public event Action<string>? ProcessStopped;

        public void Start(IEnumerable<string> processNames)
        {
            lock (watcherLock)
            {
                // Calling Stop while the lock is held works because Monitor locks are reentrant on
                // the same thread. It removes any earlier watchers before the new ones are made.
                Stop();
                this.processNames = new HashSet<string>(processNames, StringComparer.OrdinalIgnoreCase);
                startWatcher = CreateWatcher("Win32_ProcessStartTrace", name => ProcessStarted?.Invoke(name));
                stopWatcher = CreateWatcher("Win32_ProcessStopTrace", name => ProcessStopped?.Invoke(name));
            }
        }

        public void Stop()
        {
            lock (watcherLock)
            {
                startWatcher?.Stop();
                startWatcher?.Dispose();
                startWatcher = null;
                stopWatcher?.Stop();
                stopWatcher?.Dispose();
                stopWatcher = null;
            }
        }

        private ManagementEventWatcher CreateWatcher(string traceClass, Action<string> raise)
        {
            var watcher = new ManagementEventWatcher(new WqlEventQuery($"SELECT * FROM {traceClass}"));
            watcher.EventArrived += (_, e) =>
            {
                try
                {
                    // For example, a ProcessName of "notepad.exe" becomes "notepad", which is then
                    // matched against the set ignoring case.
                    var processName = Path.GetFileNameWithoutExtension((string)e.NewEvent["ProcessName"]);
                    if (processNames.Contains(processName))
                    {
                        raise(processName);
                    }
                }
                catch (Exception ex)
                {
                    // Failures, including exceptions thrown by subscribers of the raised event,
                    // are logged here and not thrown into the WMI callback.
                    logger.LogError(ex, "{TraceClass} event handling failed", traceClass);
                }
            };
            watcher.Start();
            return watcher;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
