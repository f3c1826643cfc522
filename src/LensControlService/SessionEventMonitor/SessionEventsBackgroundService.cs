/*
 * Carries native session notifications onto the event bus. The constructor attaches handlers to
 * the four ISessionWindow events, and InitializeAsync starts that window's message thread. Each
 * handler publishes a SessionEvent of the matching type through the inherited subscription.
 * Shutdown asks the window to close, and Dispose detaches the handlers so the window no longer
 * calls back into this service.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;
using SessionEventMonitor.Interfaces;

namespace LensControlService.SessionEventMonitor
{
    public sealed class SessionEventsBackgroundService : EventProducingBackgroundService
    {
        private bool isDisposed;
        private readonly IBus eventBus;
        private readonly ISessionWindow sessionEventWatcher;

        /// <summary>
        /// Handlers are attached before StartWindow runs, so no notification raised once the window
        /// exists is missed.
        /// </summary>
        public SessionEventsBackgroundService(ILogger<SessionEventsBackgroundService> logger, IBus eventBus, ISessionWindow sessionEventWatcher) : base(logger, nameof(SessionEventsBackgroundService), eventBus)
        {
            this.eventBus = eventBus;
            this.sessionEventWatcher = sessionEventWatcher;
            this.sessionEventWatcher.SessionLock += SessionEventWatcher_SessionLock;
            this.sessionEventWatcher.SessionLogout += SessionEventWatcher_SessionLogout; ;
            this.sessionEventWatcher.SessionLogin += SessionEventWatcher_SessionLogin;
            this.sessionEventWatcher.SessionUnlock += SessionEventWatcher_SessionUnlock;
        }

        protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            logger.LogInformation("🚀 Starting Session Monitor Service...");
            // StartWindow returns at once, because the window and its message loop run on their
            // own thread, so initialization is not blocked.
            sessionEventWatcher.StartWindow();
            return base.InitializeAsync(gracefulShutdownToken);
        }

        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            logger.LogInformation("Stopping Session Monitor Service...");
            // This only posts a close request; the window thread ends its loop and unregisters by
            // itself.
            sessionEventWatcher.ShutdownWindow();
        }

        private void SessionEventWatcher_SessionUnlock(object? sender, EventArgs e)
        {
            // This runs on the window's message thread, since that is where SessionWindow raises
            // its events.
            subscription.Publish(new SessionEvent { SessionEventType = SessionEventType.Unlock });
        }

        private void SessionEventWatcher_SessionLogin(object? sender, EventArgs e)
        {
            subscription.Publish(new SessionEvent { SessionEventType = SessionEventType.Login });
        }

        private void SessionEventWatcher_SessionLogout(object? sender, EventArgs e)
        {
            subscription.Publish(new SessionEvent { SessionEventType = SessionEventType.Logout });
        }

        private void SessionEventWatcher_SessionLock(object? sender, EventArgs e)
        {
            subscription.Publish(new SessionEvent { SessionEventType = SessionEventType.Lock });
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls detach the handlers once only, while
            // base.Dispose is still called every time.
            if (!isDisposed)
            {
                isDisposed = true;

                if (disposing)
                {
                    sessionEventWatcher.SessionLock -= SessionEventWatcher_SessionLock;
                    sessionEventWatcher.SessionLogout -= SessionEventWatcher_SessionLogout; ;
                    sessionEventWatcher.SessionLogin -= SessionEventWatcher_SessionLogin;
                    sessionEventWatcher.SessionUnlock -= SessionEventWatcher_SessionUnlock;
                }
            }
            base.Dispose(disposing);
        }
    }
}
