/*
 * Declares creating a management event watcher from a WQL event query string.
 */
namespace LensControlService.Interfaces
{
	public interface IManagementEventWatcherFactory
	{
		IManagementEventWatcher CreateManagementEventWatcher(string wqlEventQueryString);
	}
}
