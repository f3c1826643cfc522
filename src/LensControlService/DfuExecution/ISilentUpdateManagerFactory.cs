using LensControlService.Events;

namespace LensControlService.DfuExecution;

/// <summary>
/// Builds a silent update manager bound to a device provider and subscription.
/// </summary>
public interface ISilentUpdateManagerFactory
{
    ISilentUpdateManager Create(IDfuDeviceProvider deviceProvider, ISubscription subscription);
}
