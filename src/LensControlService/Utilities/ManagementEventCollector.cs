/*
 * Runs one WMI event watcher per query string and re-raises every event they deliver through its
 * own EventArrived, keeping the original sender. Start launches the watchers without awaiting
 * them, then blocks on a linked token source until the caller's token is cancelled, Stop is called
 * or the object is disposed. That same token ends every watcher, whose finally block stops it and
 * detaches the handler. A watcher failure is logged and ends only that watcher.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

using System.ComponentModel;

namespace LensControlService.Utilities {
    public class ManagementEventCollector : IManagementEventCollector {
        private readonly string collectionName;
        private readonly IEnumerable<string> queryStrings;
        private readonly ILogger<IManagementEventCollector> logger;
        private readonly IManagementEventWatcherFactory managementEventWatcherFactory;

        /// <summary>
        /// Created by Start and null until then, so Stop or Dispose before Start has nothing to
        /// cancel.
        /// </summary>
        private CancellationTokenSource? collectorTokenSource;
        private bool disposed = false;

        /// <summary>
        /// Native error code that marks a watcher failure as a system shutdown; such a failure is
        /// logged as information rather than as an error.
        /// </summary>
        private const int ShuttingDownExceptionNativeErrorCode = 1115;

        public event EventHandler<ManagementEventArgs>? EventArrived;

        public ManagementEventCollector(string collectionName, IEnumerable<string> queryStrings, ILogger<IManagementEventCollector> logger, IManagementEventWatcherFactory managementEventWatcherFactory) {
            this.collectionName = collectionName;
            this.queryStrings = queryStrings;
            this.logger = logger;
            this.managementEventWatcherFactory = managementEventWatcherFactory;
        }

        public async Task Start(CancellationToken cancellation) {

            // With no queries the method returns at once instead of waiting, so a caller awaiting
            // Start is not blocked.
            if (!queryStrings.Any()) {
                logger.LogWarning("Unable to start management event collector for {collectionName}: No WMI query strings were provided", collectionName);
                return;
            }

            collectorTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

            logger.LogInformation("Starting {count} management event watchers for {collectionName}", queryStrings.Count(), collectionName);

            foreach (var queryString in queryStrings) {
                // The watcher task is discarded, so each watcher runs on its own and reports
                // failures only through the log; one failing watcher does not end Start.
                _ = RunWatcher(queryString, collectorTokenSource.Token);
            }

            try {
                // Keeps Start pending for the collector's lifetime; the cancellation exception is
                // swallowed so that Start completes normally when the token is cancelled.
                await Task.Delay(Timeout.Infinite, collectorTokenSource.Token);
            }
            catch (TaskCanceledException) { }
        }

        public void Stop() {

            logger.LogInformation("Service event watcher stopped for {collectionName} service", collectionName);

            collectorTokenSource?.Cancel();
        }

        private async Task RunWatcher(string queryString, CancellationToken cancellation) {

            // The using disposes the watcher only after the finally block has stopped it and
            // removed the handler.
            using var watcher = managementEventWatcherFactory.CreateManagementEventWatcher(queryString);

            try {

                watcher.EventArrived += HandleServiceEvent;
                watcher.Start();

                logger.LogInformation("Management event watcher started for {collectionName} service", collectionName);

                await Task.Delay(Timeout.Infinite, cancellation);
            }
            catch (TaskCanceledException) {

                return;
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception win32Exception && win32Exception.NativeErrorCode == ShuttingDownExceptionNativeErrorCode) {

                // Reached when starting or waiting fails with the shutdown native code inside an
                // InvalidOperationException. Any other exception falls through to the general
                // handler below and is logged as a failure to start.
                logger.LogInformation("System is shutting down, stopping management event watcher for {collectionName} service", collectionName);
            }
            catch (Exception ex) {

                logger.LogError(ex, "Unable to start management event watcher for {collectionName} service", collectionName);
            }
            finally {
                watcher.Stop();
                watcher.EventArrived -= HandleServiceEvent;
            }
        }

        private void HandleServiceEvent(object? sender, ManagementEventArgs e) {

            EventArrived?.Invoke(sender, e);
        }

        public void Dispose() {

            Dispose(disposing: true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls cancel and dispose the token source only once.
        /// </summary>
        private void Dispose(bool disposing) {

            if (disposed) return;

            if (disposing) {

                collectorTokenSource?.Cancel();
                collectorTokenSource?.Dispose();
            }

            disposed = true;
        }
    }
}
