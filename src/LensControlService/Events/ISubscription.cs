using System.Threading.Tasks;

namespace LensControlService.Events;

/// <summary>Defines something that can register handlers for events and be disposed.</summary>
public interface ISubscription : IDisposable
{
    /// <summary>Register a blocking handler for an event type.</summary>
    /// <typeparam name="T">The event type.</typeparam>
    /// <param name="handler">The handler to register.</param>
    /// <returns>the registered subscription.</returns>
    ISubscription RegisterBlocking<T>(Action<T> handler) where T : class, IEvent;

    /// <summary>Register a non-blocking handler for an event type.</summary>
    /// <typeparam name="T">The event type.</typeparam>
    /// <param name="handler">The handler to register.</param>
    /// <returns>the registered subscription.</returns>
    ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : class, IEvent;

    /// <summary>Publish an {IEvent}.</summary>
    /// <param name="outgoingEvent">The event to send.</param>
    /// <remarks>While this method does not wait for any handlers to complete execution,
    /// the internal mechanics of this method prefers to pass the work off to other threads
    /// immediately, increasing the throughput of multiple publishers in a multi-threaded scenario.</remarks>
    void Publish(IEvent outgoingEvent);

    /// <summary>Receive incoming {IEvents}, passing them to the appropriate handlers.</summary>
    /// <remarks>Receiving incoming events may be spread out into discrete timing windows, ensuring
    /// either all of the work is swept into a small number of frames, or to tweak performance between
    /// the frequency of processing .</remarks>
    void ReceiveEvents();

    /// <summary>Returns a task that may be used to await the next incoming event.</summary>>
    /// <param name="cancellationToken">Requests that the wait be cancelled.</param>
    /// <remarks>If another wait is in progress, that wait will be cancelled and replaced by the new wait.
    /// Once awaited, the subscriber count will decrement by one.</remarks>
    Task WaitForEventsAsync(CancellationToken cancellationToken);

    /// <summary>Wait for any started async handler to complete.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <remarks>This method is used for testing purposes.</remarks>
    void WaitForAsyncHandlersToComplete(CancellationToken cancellationToken);
}
