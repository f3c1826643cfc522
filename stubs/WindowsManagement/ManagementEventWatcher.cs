// Stand-in for System.Management's WMI event watcher, for the two event classes CallControlApp's WmiProcessEventWatcher
// queries: Win32_ProcessStartTrace and Win32_ProcessStopTrace. It compares this machine's process list every 250 ms and
// raises EventArrived with the ProcessName (with ".exe", as WMI reports it) of each process that started or stopped, on a
// thread of its own as WMI does (not on the thread pool, which the app's blocking pipe waits can hold up for long under Mono).
// Like WMI, the stop watcher also raises the stop of a process whose start the start watcher raised, when it ended before
// the stop watcher's own poll saw it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery(string queryOrEventClassName)
    {
        public string QueryString { get; } = queryOrEventClassName;
    }

    public class ManagementBaseObject(IDictionary<string, object> properties)
    {
        public object this[string propertyName] => properties[propertyName];
    }

    public class EventArrivedEventArgs(ManagementBaseObject newEvent) : EventArgs
    {
        public ManagementBaseObject NewEvent { get; } = newEvent;
    }

    public class ManagementEventWatcher(WqlEventQuery query) : IDisposable
    {
        private static readonly ConcurrentDictionary<int, string> raisedStarts = new();
        private readonly bool watchStarts = !query.QueryString.Contains("Win32_ProcessStopTrace");
        private ManualResetEvent? stopped;
        private Dictionary<int, string> known = new();

        public event EventArrivedEventHandler? EventArrived;

        public void Start()
        {
            known = Snapshot();
            var stop = stopped = new ManualResetEvent(false);
            new Thread(() =>
            {
                while (!stop.WaitOne(250))
                {
                    Poll();
                }
            }) { IsBackground = true, Name = "WMI " + query.QueryString }.Start();
        }

        public void Stop()
        {
            stopped?.Set();
            stopped = null;
        }

        private void Poll()
        {
            var started = raisedStarts.ToArray(); // taken before the snapshot, so that each of them was seen running before it
            var current = Snapshot();
            var changed = watchStarts ? current.Where(p => !known.ContainsKey(p.Key))
                : known.Concat(started.Where(p => !known.ContainsKey(p.Key))).Where(p => !current.ContainsKey(p.Key));
            foreach (var process in changed.ToList())
            {
                if (watchStarts)
                {
                    raisedStarts[process.Key] = process.Value;
                }
                EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new Dictionary<string, object>
                {
                    ["ProcessName"] = process.Value + ".exe",
                    ["ProcessID"] = (uint)process.Key,
                })));
            }
            foreach (var process in watchStarts ? [] : started)
            {
                raisedStarts.TryRemove(process.Key, out _);
            }
            known = current;
        }

        private static Dictionary<int, string> Snapshot()
        {
            var snapshot = new Dictionary<int, string>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    snapshot[process.Id] = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                }
                process.Dispose();
            }
            return snapshot;
        }

        public void Dispose() => Stop();
    }
}
