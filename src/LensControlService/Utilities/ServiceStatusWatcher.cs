/*
 * Turns WMI events into service or process names for subscribers of ServiceStatusChanged. RunAsync
 * builds a collector from the registered queries, listens until the token is cancelled or Stop is
 * called, and then detaches. Incoming events are sorted by their __Class property: process start
 * traces yield the process name, and instance creation or modification events yield the target
 * instance's Name. Errors while handling an event are logged and never reach the collector.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities {
    public class ServiceStatusWatcher : IServiceStatusWatcher {
        private readonly string collectorName;
        private readonly ILogger<ServiceStatusWatcher> logger;
        private readonly IManagementEventCollectorFactory eventCollectorFactory;
        private readonly List<string> queryStrings;

        private IManagementEventCollector? eventCollection;

        public event Action<string>? ServiceStatusChanged;

        public ServiceStatusWatcher(string collectorName, ILogger<ServiceStatusWatcher> logger, IManagementEventCollectorFactory eventCollectorFactory, params string[] queryStrings) {
            this.collectorName = collectorName;
            this.logger = logger;
            this.eventCollectorFactory = eventCollectorFactory;
            // Copies the arguments, so later changes to the caller's array do not alter the
            // queries.
            this.queryStrings = [.. queryStrings];
        }

        public async Task RunAsync(CancellationToken cancellationToken) {

            if (queryStrings.Count == 0) {
                logger.LogWarning("No WMI query strings have been registered for service status watchdog: {collectorName}. Watcher will not start.", collectorName);
                return;
            }

            logger.LogInformation("{collectorName} service event watcher has started", collectorName);

            eventCollection = eventCollectorFactory.CreateCollector(collectorName, [.. queryStrings]);
            eventCollection.EventArrived += HandleCollectedEvent;

            // Completes only when the collector stops; Stop on this class forwards to the
            // collector and so ends this await.
            await eventCollection.Start(cancellationToken);

            eventCollection.EventArrived -= HandleCollectedEvent;

            logger.LogInformation("{collectorName} service event watcher has stopped", collectorName);
        }

        public void Stop() {

            eventCollection?.Stop();
        }

        private void HandleCollectedEvent(object? _, ManagementEventArgs e) {

            try {

                var className = e.ManagementBaseObject.GetPropertyValue("__Class");

                // Any other class is ignored without logging.
                if (className == "Win32_ProcessStartTrace") {
                    HandleProcessEvent(e);
                } else if (className is "__InstanceCreationEvent" or "__InstanceModificationEvent") {
                    HandleServiceEvent(e);
                }
            }
            catch (Exception ex) {

                logger.LogError(ex, "Error handling WMI event for {collectorName} service", collectorName);
            }
        }

        private void HandleProcessEvent(ManagementEventArgs e) {

            try {

                // Every ".exe" occurrence is removed, so "lens.exe" is reported as "lens"; a
                // missing or empty name raises no event.
                var newProcessName = e.ManagementBaseObject.GetPropertyValue("ProcessName")?.Replace(".exe", "");

                if (string.IsNullOrEmpty(newProcessName)) {
                    return;
                }

                ServiceStatusChanged?.Invoke(newProcessName);
            }
            catch (Exception e1) {

                logger.LogError(e1, "Unexpected error occurred while handling Process Start Event");
            }
        }

        private void HandleServiceEvent(ManagementEventArgs e) {

            try {

                // TargetInstance holds the object the event is about. An event without it, or
                // whose instance has an empty Name, raises nothing.
                var serviceData = e.ManagementBaseObject.GetPropertyBaseObject("TargetInstance");

                if (serviceData is null) {
                    return;
                }

                var serviceName = serviceData.GetPropertyValue("Name");

                if (string.IsNullOrEmpty(serviceName)) {
                    return;
                }

                ServiceStatusChanged?.Invoke(serviceName);
            }
            catch (Exception e1) {

                logger.LogError(e1, "Unexpected error occurred while handling Service Status Event");
            }
        }
    }
}
