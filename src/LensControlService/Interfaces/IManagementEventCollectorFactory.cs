/*
 * Declares creating a named event collector from a list of query strings.
 */
namespace LensControlService.Interfaces
{
	public interface IManagementEventCollectorFactory
	{
		IManagementEventCollector CreateCollector(string collectionName, params string[] queryStrings);
	}
}
