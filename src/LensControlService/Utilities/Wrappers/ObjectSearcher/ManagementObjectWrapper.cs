using System.Management;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.ObjectSearcher;

/// <summary>
/// Wraps one WMI ManagementObject, supplied directly or built from a path string. Properties are
/// read as strings and WMI methods are invoked by name. Disposing this wrapper disposes the wrapped
/// object, once.
/// </summary>
public class ManagementObjectWrapper : IManagementObject
{
    private bool disposed;

    private readonly ManagementObject? managementObject;

    public ManagementObjectWrapper(ManagementObject managementObject)
    {
        this.managementObject = managementObject;
    }

    /// <summary>
    /// The string goes to the ManagementObject constructor as its object path; nothing is fetched
    /// until a property or method is used.
    /// </summary>
    public ManagementObjectWrapper(string queryString)
        : this(new ManagementObject(queryString))
    {
    }

    public string? GetPropertyValue(string propertyName)
    {
        // A property whose value is null gives null; other values are converted with ToString.
        return this.managementObject![propertyName]?.ToString();
    }

    public object? InvokeMethod(string methodName, object[] args)
    {
        // Returns whatever the WMI method returns, passing args through unchanged.
        return this.managementObject?.InvokeMethod(methodName, args);
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected void Dispose(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }

        if (disposing)
        {
            this.managementObject?.Dispose();
        }

        this.disposed = true;
    }
}
