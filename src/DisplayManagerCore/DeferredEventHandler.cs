/*
 * Delays events until a readiness callback accepts them. AddEvent records each event with the time
 * it was added, and a background thread polls the pending list, passing isReady each event and
 * that time. Ready events are removed under the lock, then handed to process outside it in list
 * order. The thread loops until the cancellation token is cancelled.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DisplayManagerCore
{
    /// <summary>
    /// Holds events until they are ready (see the isReady callback) and then processes them on a background thread.
    /// An event equal to one already pending replaces it and restarts its wait.
    /// </summary>
    public class DeferredEventHandler<T> : IDisposable
    {
        private readonly List<KeyValuePair<T, DateTime>> _events = new List<KeyValuePair<T, DateTime>>();
        private readonly Func<T, DateTime, bool> _isReady;
        private readonly Action<T> _process;
        private readonly CancellationToken _cancellationToken;
        private readonly Thread _thread;
        private readonly int _pollIntervalMs;

        public DeferredEventHandler(int delayMs, Func<T, DateTime, bool> isReady, Action<T> process, CancellationToken cancellationToken)
        {
            _isReady = isReady ?? throw new ArgumentNullException(nameof(isReady));
            _process = process ?? throw new ArgumentNullException(nameof(process));
            _cancellationToken = cancellationToken;
            // The poll interval is a tenth of delayMs, clamped to 10–500 ms; for example, 2000
            // gives 200, 50 gives 10 and 10000 gives 500.
            _pollIntervalMs = Math.Max(10, Math.Min(delayMs / 10, 500));
            _thread = new Thread(Run) { Name = "DeferredEventHandler", IsBackground = true };
            _thread.Start();
        }

        public void AddEvent(T e)
        {
            lock (_events)
            {
                // Matching uses Equals, so types that override it, such as events that are equal
                // by type and status, are deduplicated. The newer event gets a fresh timestamp.
                _events.RemoveAll(p => Equals(p.Key, e));
                _events.Add(new KeyValuePair<T, DateTime>(e, DateTime.Now));
            }
        }

        public bool HasEvent(T e)
        {
            lock (_events)
            {
                return _events.Any(p => Equals(p.Key, e));
            }
        }

        public void RemoveEvent(T e)
        {
            lock (_events)
            {
                _events.RemoveAll(p => Equals(p.Key, e));
            }
        }

        private void Run()
        {
            // WaitOne returns true once the token is cancelled, which ends the loop; a timeout
            // means it is time to poll.
            while (!_cancellationToken.WaitHandle.WaitOne(_pollIntervalMs))
            {
                List<T> ready;
                lock (_events)
                {
                    ready = _events.Where(p => _isReady(p.Key, p.Value)).Select(p => p.Key).ToList();
                    _events.RemoveAll(p => ready.Contains(p.Key));
                }

                foreach (var e in ready)
                {
                    try
                    {
                        // Processing runs outside the lock, so callbacks may add or remove events.
                        // An exception is logged, and the remaining ready events still run.
                        _process(e);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error processing deferred event {Event}", e);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_events)
            {
                _events.Clear();
            }
            // Waits at most one second for the polling thread.
            _thread.Join(TimeSpan.FromSeconds(1));
        }
    }
}
