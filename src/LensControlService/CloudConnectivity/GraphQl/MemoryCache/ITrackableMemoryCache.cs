/*
 * Stores values with their query text and key, and looks them up by key.
 */
namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

public interface ITrackableMemoryCache
{
    void Set<T>(string query, string key, T value);

    bool TryGetValue<T>(object key, out T? value);
}
