/*
 * Gives each query text a nullable cache duration, plus a memory-tracking flag.
 */
namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

public interface ICacheConfigurationProvider
{
    bool IsMemoryTrackingEnabled { get; }

    TimeSpan? GetCacheDurationForQuery(string query);
}
