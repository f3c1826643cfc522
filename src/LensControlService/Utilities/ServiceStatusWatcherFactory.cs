/*
 * Creates service status watchers, each with its own logger, all sharing the one event collector
 * factory that this class keeps in the field named serviceController.
 */
using LensControlService.Interfaces;

using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities {
    internal class ServiceStatusWatcherFactory(ILoggerFactory loggerFactory, IManagementEventCollectorFactory eventCollectorFactory) : IServiceStatusWatcherFactory {

        private readonly ILoggerFactory loggerFactory = loggerFactory;
        private readonly IManagementEventCollectorFactory serviceController = eventCollectorFactory;

        public IServiceStatusWatcher CreateServiceStatusWatcher(string collectorName, params string[] queryStrings) {
            // Query strings are passed through unchanged; the watcher makes its own copy of them.
            return new ServiceStatusWatcher(collectorName, loggerFactory.CreateLogger<ServiceStatusWatcher>(), serviceController, queryStrings);
        }
    }
}
