/*
 * Declares network availability change events and a check for current availability.
 */
using System;

namespace SystemEventMonitor
{
    public interface INetworkChangeEvents
    {
        event EventHandler InternetAvailable;
        event EventHandler InternetUnavailable;

        public bool IsNetworkAvailable();
    }
}
