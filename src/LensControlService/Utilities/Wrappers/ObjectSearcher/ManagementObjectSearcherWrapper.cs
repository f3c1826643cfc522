/*
 * Runs a WMI query through ManagementObjectSearcher and yields each result wrapped as
 * IManagementObject. Disposing this object disposes the searcher, once.
 */
using System.Management;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher;

public class ManagementObjectSearcherWrapper : IManagementObjectSearcher
{
    private bool disposed;

    private readonly ManagementObjectSearcher searcher;

    public ManagementObjectSearcherWrapper(string query)
    {
        this.searcher = new ManagementObjectSearcher(query);
    }

    /// <summary>
    /// Lazy iterator: the query runs only when enumeration starts, and each fresh enumeration calls
    /// searcher.Get again. Disposing the searcher before enumerating leaves nothing usable to
    /// query.
    /// </summary>
    public IEnumerable<IManagementObject> Get()
    {
        foreach (ManagementObject searcherElement in this.searcher.Get())
        {
            yield return new ManagementObjectWrapper(searcherElement);
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }

        if (disposing)
        {
            this.searcher?.Dispose();
        }

        this.disposed = true;
    }
}
