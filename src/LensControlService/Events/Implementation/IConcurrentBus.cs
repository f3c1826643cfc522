/*
 * Extends the bus with calls that take concurrent subscriptions; Publish also receives the sending
 * subscription.
 */
namespace LensControlService.Events.Implementation;

public interface IConcurrentBus : IBus
{
    ISubscription Subscribe(IConcurrentSubscription subscription);

    void Publish(IConcurrentSubscription source, IEvent outgoingEvent);

    void Unsubscribe(IConcurrentSubscription subscription);
}
