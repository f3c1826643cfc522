/*
 * Creates event collectors that all share one watcher factory, each getting its own logger from
 * the logger factory.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities {
    public class ManagementEventCollectorFactory(ILoggerFactory loggerFactory, IManagementEventWatcherFactory managementEventWatcherFactory) : IManagementEventCollectorFactory {

        public IManagementEventCollector CreateCollector(string collectionName, params string[] queryStrings) {
#pragma warning disable CA2000 // Dispose objects before losing scope
            // The collector is returned undisposed; the caller owns it and must dispose it.
            return new ManagementEventCollector(collectionName, queryStrings, loggerFactory.CreateLogger<IManagementEventCollector>(), managementEventWatcherFactory);
#pragma warning restore CA2000 // Dispose objects before losing scope
        }
    }
}
