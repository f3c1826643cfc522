using System;

namespace LensControlService.Interfaces;

/// <summary>
/// Contains information about a <see cref="IManagementBaseObject"/> object.
/// </summary>
public class ManagementEventArgs (IManagementBaseObject managementBaseObject) : EventArgs
{
    /// <summary>
    /// Gets a reference to the <see cref="ManagementBaseObject"/> this type contains.
    /// </summary>
    public IManagementBaseObject ManagementBaseObject { get; } = managementBaseObject;
}
