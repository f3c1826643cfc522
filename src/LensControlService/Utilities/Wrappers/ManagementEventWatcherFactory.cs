/*
 * Builds a System.Management watcher for one WQL event query string and wraps it, so callers work
 * only with IManagementEventWatcher.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.Wrappers.EventWatcher;
using System.Management;

namespace LensControlService.Utilities.Wrappers {
    public class WrappedManagementEventWatcherFactory : IManagementEventWatcherFactory {
        public IManagementEventWatcher CreateManagementEventWatcher(string wqlEventQueryString) {

            return new ManagementEventWatcherWrapper(new ManagementEventWatcher(new WqlEventQuery(wqlEventQueryString)));
        }
    }
}
