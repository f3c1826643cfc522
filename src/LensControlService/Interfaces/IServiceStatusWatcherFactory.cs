/*
 * Declares creating a status watcher from a collector name and query strings.
 */
namespace LensControlService.Interfaces
{
	public interface IServiceStatusWatcherFactory
	{
		IServiceStatusWatcher CreateServiceStatusWatcher(string collectorName, params string[] queryStrings);
	}
}
