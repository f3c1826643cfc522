/*
 * Reads every local catalog entry into a concurrent dictionary keyed by string.
 */
using System.Collections.Concurrent;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

public interface ILocalProductCatalogReader
{
    ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable();
}
