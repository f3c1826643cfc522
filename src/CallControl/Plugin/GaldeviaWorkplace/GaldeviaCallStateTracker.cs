using System.Collections.Concurrent;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    /// <summary>
    /// Server-side tracker for Galdevia call states (mute, hold, etc.).
    /// Stores state by Galdevia call ID.
    /// </summary>
    internal class GaldeviaCallStateTracker
    {
        /// <summary>
        /// Entries are created on demand by any update or read, keyed by the Galdevia call ID.
        /// </summary>
        private readonly ConcurrentDictionary<string, CallState> callStates = new();

        /// <summary>
        /// A new entry starts with Muted false, Held false and State at the default value of
        /// GaldeviaCallState. Updates change the shared instance in place.
        /// </summary>
        public class CallState
        {
            public bool Muted { get; set; }
            public bool Held { get; set; }
            public GaldeviaCallState State { get; set; }
        }

        /// <summary>
        /// Updates mute state for an Galdevia call.
        /// </summary>
        public void UpdateMuteState(string galdeviaCallId, bool muted)
        {
            var state = callStates.GetOrAdd(galdeviaCallId, _ => new CallState());
            state.Muted = muted;
        }

        /// <summary>
        /// Updates hold state for an Galdevia call.
        /// </summary>
        public void UpdateHoldState(string galdeviaCallId, bool held)
        {
            var state = callStates.GetOrAdd(galdeviaCallId, _ => new CallState());
            state.Held = held;
        }

        /// <summary>
        /// Updates call state (Alerting, Active, Terminated, etc.).
        /// </summary>
        public void UpdateCallState(string galdeviaCallId, GaldeviaCallState callState)
        {
            var state = callStates.GetOrAdd(galdeviaCallId, _ => new CallState());
            state.State = callState;
        }

        /// <summary>
        /// Gets the current state of an Galdevia call.
        /// </summary>
        public CallState GetCallState(string galdeviaCallId)
        {
            // Reading an unknown or removed ID adds a default entry. The result is the stored
            // object itself, so changing it changes the tracked state.
            return callStates.GetOrAdd(galdeviaCallId, _ => new CallState());
        }

        /// <summary>
        /// Removes state tracking for a call (when call ends).
        /// </summary>
        public void RemoveCallState(string galdeviaCallId)
        {
            // This is a no-op for IDs that are not tracked.
            callStates.TryRemove(galdeviaCallId, out _);
        }

        /// <summary>
        /// Clears all tracked states.
        /// </summary>
        public void Clear()
        {
            callStates.Clear();
        }
    }
}
