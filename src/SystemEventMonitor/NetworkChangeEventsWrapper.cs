/*
 * Forwards .NET NetworkChange availability notifications as InternetAvailable or
 * InternetUnavailable events and answers availability queries from NetworkInterface. It subscribes
 * to the static NetworkChange event in the constructor and unsubscribes on the first
 * Dispose(true).
 */
using System;
using System.Net.NetworkInformation;

namespace SystemEventMonitor
{
    public class NetworkChangeEventsWrapper : INetworkChangeEvents, IDisposable
    {
        private bool disposed;

        public NetworkChangeEventsWrapper()
        {
            // Empty handlers keep both events non-null, so HandleNetworkAvailabilityChanged can
            // invoke them without a null check.
            InternetAvailable = (e, l) => { };
            InternetUnavailable = (e, l) => { };
            NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
        }

        public event EventHandler InternetAvailable;

        public event EventHandler InternetUnavailable;

        private const string PingAddress = "8.8.8.8";

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed && disposing)
            {
                NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
            }

            disposed = true;
        }

        /// <summary>
        /// IsAvailable true raises InternetAvailable, and false raises InternetUnavailable;
        /// subscribers get EventArgs.Empty and no further detail.
        /// </summary>
        private void HandleNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                InternetAvailable(this, EventArgs.Empty);
            }
            else
            {
                InternetUnavailable(this, EventArgs.Empty);
            }
        }
    }
}
