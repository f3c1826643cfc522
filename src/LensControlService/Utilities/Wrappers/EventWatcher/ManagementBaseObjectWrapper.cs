/*
 * Adapts a WMI ManagementBaseObject to IManagementBaseObject. Properties are read by name as
 * strings, and embedded objects are wrapped the same way, so callers can walk nested event data
 * without touching System.Management types.
 */
using System.Management;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers.EventWatcher;

public class ManagementBaseObjectWrapper : IManagementBaseObject
{
    private readonly ManagementBaseObject managementBaseObject;

    public ManagementBaseObjectWrapper(ManagementBaseObject managementBaseObject)
    {
        this.managementBaseObject = managementBaseObject;
    }

    public string? GetPropertyValue(string propertyName)
    {
        return this.managementBaseObject[propertyName]?.ToString();
    }

    public IManagementBaseObject? GetPropertyBaseObject(string propertyName)
    {
        // Any property that is null or holds a plain value rather than an embedded object yields
        // null.
        if (this.managementBaseObject[propertyName] is ManagementBaseObject nestedObject)
        {
            return new ManagementBaseObjectWrapper(nestedObject);
        }

        return null;
    }
}
