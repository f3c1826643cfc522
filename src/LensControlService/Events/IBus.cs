namespace LensControlService.Events;

/// <summary>Defines something that can receive and publish events in an asynchronous way or something collective called a bus.</summary>
public interface IBus
{
    /// <summary>Subscribe to the bus and get a disposable subscription object back.</summary>
    /// <param name="ownerName">Used for debugging so might not be needed.</param>
    /// <returns>The disposable subscription object.</returns>
    ISubscription Subscribe(string? ownerName = null);
}
