/*
 * Splits generic session-switch notifications into four separate events. The constructor
 * subscribes to the injected ISessionEvents source. Each SessionSwitch callback is routed by its
 * reason to the matching login, logout, lock or unlock event. Dispose removes the subscription so
 * the source stops calling into a disposed watcher. The original sender and SessionSwitchEventArgs
 * are passed on unchanged.
 */
using LensControlService.SessionEventMonitor.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.SessionEventMonitor
{
    public class SessionEventWatcher : ISessionEventWatcher, IDisposable
    {
        private readonly ILogger<SessionEventWatcher> logger;
        private readonly ISessionEvents sessionEvents;

        public SessionEventWatcher(ILogger<SessionEventWatcher> logger, ISessionEvents sessionEvents)
        {
            this.logger = logger;
            this.sessionEvents = sessionEvents;
            // Events can arrive as soon as construction ends, and they keep arriving until Dispose
            // undoes this subscription.
            this.sessionEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        /// <summary>
        /// Starting each event with an empty handler keeps it non-null even when nothing
        /// subscribes.
        /// </summary>
        public event EventHandler SessionLogin = delegate { };

        public event EventHandler SessionLogout = delegate { };

        public event EventHandler SessionLock = delegate { };

        public event EventHandler SessionUnlock = delegate { };

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLogon:
                    this.logger.LogInformation("User logged in event received.");
                    SessionLogin?.Invoke(sender, e);
                    break;

                case SessionSwitchReason.SessionLogoff:
                    this.logger.LogInformation("User logged out event received.");
                    SessionLogout?.Invoke(sender, e);
                    break;

                case SessionSwitchReason.SessionLock:
                    this.logger.LogInformation("Session locked event received.");
                    SessionLock?.Invoke(sender, e);
                    break;

                case SessionSwitchReason.SessionUnlock:
                    this.logger.LogInformation("Session unlocked event received.");
                    SessionUnlock?.Invoke(sender, e);
                    break;

                // Any other reason, such as a remote connect, is logged with its value and raises
                // no event.
                default:
                    this.logger.LogInformation("Unhandled session change detected: {EReason}", e.Reason);
                    break;
            }
        }

        public void Dispose()
        {
            this.sessionEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            GC.SuppressFinalize(this);
        }
    }
}
