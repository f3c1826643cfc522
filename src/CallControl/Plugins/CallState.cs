namespace CallControl.Plugins
{
    /// <summary>
    /// Represents the current call state flags.
    /// Access to each flag is synchronized with a lock.
    /// Use the Reset() method to clear all states.
    /// </summary>
    public class CallStateInfo
    {
        /// <summary>
        /// One lock guards all four flags, so a getter never reads a field while Reset is halfway
        /// through clearing them. Each getter still locks on its own, so reading two flags in a row
        /// is not one consistent snapshot.
        /// </summary>
        private readonly object stateLock = new();

        private bool ringing;
        private bool inCall;
        private bool onHold;
        private bool muted;

        /// <summary>
        /// Gets or sets whether a call is currently ringing.
        /// </summary>
        public bool Ringing
        {
            get { lock (stateLock) return ringing; }
            set { lock (stateLock) ringing = value; }
        }

        /// <summary>
        /// Gets or sets whether the call is currently active (connected).
        /// </summary>
        public bool InCall
        {
            get { lock (stateLock) return inCall; }
            set { lock (stateLock) inCall = value; }
        }

        /// <summary>
        /// Gets or sets whether the call is currently on hold.
        /// </summary>
        public bool OnHold
        {
            get { lock (stateLock) return onHold; }
            set { lock (stateLock) onHold = value; }
        }

        /// <summary>
        /// Gets or sets whether the call is currently muted.
        /// </summary>
        public bool Muted
        {
            get { lock (stateLock) return muted; }
            set { lock (stateLock) muted = value; }
        }

        /// <summary>
        /// Resets all call states to their default values (all false).
        /// This should be called when the call state needs to be cleared.
        /// </summary>
        public void Reset()
        {
            // Clearing all four flags under a single lock makes Reset appear to other threads as
            // one step.
            lock (stateLock)
            {
                ringing = false;
                inCall = false;
                onHold = false;
                muted = false;
            }
        }
    }
}
