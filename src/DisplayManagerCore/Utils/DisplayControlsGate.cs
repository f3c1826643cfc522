using System;
using System.Threading;
using Serilog;

namespace DisplayManagerCore.Utils
{
    /// <summary>
    /// Serializes all hardware access to monitor VCP channels within the process,
    /// allowing one DDC operation at a time.
    /// 
    /// Usage: 
    ///   using (DisplayControlsGate.Acquire()) 
    ///   { 
    ///       // hardware read or write  
    ///   }
    /// 
    /// Reentrancy: Same thread can acquire multiple times.
    /// 
    /// Timeout: Default 10s. Returns null if timeout; caller must handle.
    /// </summary>
    public static class DisplayControlsGate
    {
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(10);

        // Per-thread depth tracking so the same thread can call Acquire() multiple times
        // without deadlocking against itself.
        [ThreadStatic]
        private static int _depth;

        /// <summary>
        /// Acquires the gate, blocking until available or timeout. Reentrant for the same thread.
        /// </summary>
        /// <param name="context">Human-readable caller label for timeout warnings</param>
        /// <param name="timeout">Custom timeout; null uses default (10s)</param>
        /// <returns>Disposable handle that releases the gate, or null if timeout</returns>
        public static IDisposable Acquire(string context = null, TimeSpan? timeout = null)
        {
            // _depth is ThreadStatic, so this branch only sees holds taken on this same thread.
            // Other threads fall through to Wait.
            if (_depth > 0)
            {
                // Reentrant: already hold the lock on this thread, just refcount.
                _depth++;
                // A nested handle never releases the semaphore. Only the outermost handle does,
                // when depth drops back to 0.
                return new GateHandle(releasing: false);
            }

            // SemaphoreSlim(1, 1) admits one holder process-wide. Wait returns false on timeout
            // rather than throwing.
            bool acquired = _semaphore.Wait(timeout ?? _defaultTimeout);
            if (!acquired)
            {
                Log.Warning("DisplayControlsGate: timeout waiting for hardware channel. Context: {Context}", context ?? "unknown");
                return null; // Caller must handle.
            }

            _depth = 1;
            return new GateHandle(releasing: true);
        }

        /// <summary>
        /// The depth count is per thread, so dispose each handle on the thread that acquired it. A
        /// second Dispose is a no-op, so each handle decrements depth only once.
        /// </summary>
        private sealed class GateHandle : IDisposable
        {
            private readonly bool _releasing;
            private bool _disposed;

            public GateHandle(bool releasing)
            {
                _releasing = releasing;
            }

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;

                _depth--;
                if (_releasing && _depth == 0)
                {
                    _semaphore.Release();
                }
            }
        }
    }
}
