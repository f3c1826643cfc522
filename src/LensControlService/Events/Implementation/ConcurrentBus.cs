/*
 * Holds subscriptions in a concurrent dictionary keyed by each subscription's Key and fans
 * published events out to them. Subscribe registers one, first wrapping a bare owner name in a
 * ConcurrentSubscription. Publish offers the event to every registered subscription through
 * TryPush, the source included, so any filtering of the sender is left to TryPush. Unsubscribe
 * removes a subscription by its key.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events.Implementation;

public class ConcurrentBus : IConcurrentBus
{
    private readonly ILogger<ConcurrentBus> logger;

    private readonly ConcurrentDictionary<string, IConcurrentSubscription> subscriptions =
        new ConcurrentDictionary<string, IConcurrentSubscription>();

    public ConcurrentBus(ILogger<ConcurrentBus> logger)
        => this.logger = logger;

    public ISubscription Subscribe(string ownerName)
    {
        if (ownerName is null)
            logger.LogWarning("Subscribing without owner name");

        // A null owner is logged and replaced by "UNNAMED"; the 2000 argument is passed straight
        // to the subscription.
        return Subscribe(new ConcurrentSubscription(this, ownerName ?? "UNNAMED", logger, 2000));
    }

    public ISubscription Subscribe(IConcurrentSubscription subscription)
    {
        logger.LogDebug("Subscribing {SubscriptionOwnerName}", subscription.OwnerName);
        // Indexer assignment rather than TryAdd, so a second subscription with the same Key
        // silently replaces the first.
        subscriptions[subscription.Key] = subscription;
        return subscription;
    }

    public void Publish(IConcurrentSubscription source, IEvent outgoingEvent)
    {
        logger.LogTrace(
            "[{SourceSubscriptionName}] -> {EventName} ({EventHashCode})",
            source.OwnerName,
            outgoingEvent.GetType().Name,
            outgoingEvent.GetHashCode());

        // Values returns a snapshot, so subscribing or unsubscribing during a publish does not
        // disturb this loop.
        foreach (var subscription in subscriptions.Values)
        {
            if (subscription.TryPush(source, outgoingEvent))
            {
                // Checked first so the type name and hash code are not computed for each recipient
                // when tracing is off.
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace(
                        "[{TargetSubscriptionName}] <- {EventName} ({EventHashCode})",
                        subscription.OwnerName,
                        outgoingEvent.GetType().Name,
                        outgoingEvent.GetHashCode());
                }
            }
        }
    }

    public void Unsubscribe(IConcurrentSubscription subscription)
    {
        logger.LogDebug("Unsubscribing {SubscriptionOwnerName}", subscription.OwnerName);
        // Removing a key that is not present does nothing.
        subscriptions.Remove(subscription.Key, out _);
    }
}
