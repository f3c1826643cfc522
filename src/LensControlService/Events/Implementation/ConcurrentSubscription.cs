using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading.Channels;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events.Implementation;

/// <summary>
/// A subscription to the <see cref="IConcurrentBus"/>: queues the events it has handlers for and runs the handlers
/// from <see cref="WaitForEventsAsync"/> (or <see cref="ReceiveEvents"/>), blocking handlers in order and
/// non-blocking handlers in the background.
/// </summary>
public sealed class ConcurrentSubscription : IConcurrentSubscription
{
    private readonly IConcurrentBus bus;
    private readonly ILogger logger;
    private readonly long slowHandlerMilliseconds;
    /// <summary>
    /// SingleReader lets the channel skip reader locking, so ReceiveEvents and WaitForEventsAsync
    /// must never run at the same time.
    /// </summary>
    private readonly Channel<IEvent> queue = Channel.CreateUnbounded<IEvent>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Lists are immutable, so Dispatch can enumerate them while Register swaps in a longer list
    /// from another thread.
    /// </summary>
    private readonly ConcurrentDictionary<Type, ImmutableList<Func<IEvent, bool>>> handlers = new();
    private readonly TasksTracker asyncHandlers = new();
    private bool isDisposed;

    /// <param name="bus">The bus the subscription publishes to.</param>
    /// <param name="ownerName">The name of the owner, used for logging.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="slowHandlerMilliseconds">A blocking handler that takes longer than this is logged as slow.</param>
    public ConcurrentSubscription(IConcurrentBus bus, string ownerName, ILogger logger, long slowHandlerMilliseconds)
    {
        this.bus = bus;
        this.logger = logger;
        this.slowHandlerMilliseconds = slowHandlerMilliseconds;
        OwnerName = ownerName;
    }

    public string OwnerName { get; set; }

    public string Key { get; } = Guid.NewGuid().ToString();

    public ISubscription RegisterBlocking<T>(Action<T> handler) where T : class, IEvent
        => Register<T>(incomingEvent =>
        {
            var stopwatch = Stopwatch.StartNew();
            handler((T)incomingEvent);
            // Only blocking handlers are timed, because they hold up the rest of the queue.
            if (stopwatch.ElapsedMilliseconds > slowHandlerMilliseconds)
            {
                logger.LogWarning("[{OwnerName}] Handling {EventName} took {ElapsedMilliseconds} ms",
                    OwnerName, typeof(T).Name, stopwatch.ElapsedMilliseconds);
            }
            return true;
        });

    public ISubscription RegisterNonBlocking<T>(Func<T, Task> handler) where T : class, IEvent
        => Register<T>(incomingEvent =>
        {
            // The task is started and not awaited here, so the next handler runs at once.
            // Exceptions are caught inside because nothing awaits the task to observe them.
            asyncHandlers.Run(async () =>
            {
                try
                {
                    await handler((T)incomingEvent);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[{OwnerName}] Handling {EventName} failed", OwnerName, typeof(T).Name);
                }
            });
            return true;
        });

    public void Publish(IEvent outgoingEvent) => bus.Publish(this, outgoingEvent);

    /// <summary>
    /// Returns false after Dispose, and for events that match no registered type, so unhandled
    /// events are never queued.
    /// </summary>
    public bool TryPush(IConcurrentSubscription source, IEvent incomingEvent)
        => !isDisposed && HandlersFor(incomingEvent).Any() && queue.Writer.TryWrite(incomingEvent);

    public void ReceiveEvents()
    {
        while (queue.Reader.TryRead(out IEvent? incomingEvent))
        {
            Dispatch(incomingEvent);
        }
    }

    public async Task WaitForEventsAsync(CancellationToken cancellationToken)
    {
        // ReadAsync throws when the token is cancelled, and again once Dispose has completed the
        // writer and the queue is drained.
        while (!cancellationToken.IsCancellationRequested)
        {
            Dispatch(await queue.Reader.ReadAsync(cancellationToken));
        }
    }

    public void WaitForAsyncHandlersToComplete(CancellationToken cancellationToken)
        => asyncHandlers.WaitForAllTasksToComplete(cancellationToken);

    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // The flag is set first, so TryPush refuses new events before the subscription leaves the
        // bus and the writer closes.
        isDisposed = true;
        bus.Unsubscribe(this);
        queue.Writer.TryComplete();
    }

    private ISubscription Register<T>(Func<IEvent, bool> handler) where T : class, IEvent
    {
        // Handlers registered for the same type keep their registration order. The order between
        // different types follows the dictionary, not the order of registration.
        handlers.AddOrUpdate(typeof(T), _ => [handler], (_, list) => list.Add(handler));
        return this;
    }

    private IEnumerable<Func<IEvent, bool>> HandlersFor(IEvent incomingEvent)
        => handlers.Where(entry => entry.Key.IsInstanceOfType(incomingEvent)).SelectMany(entry => entry.Value);

    private void Dispatch(IEvent incomingEvent)
    {
        foreach (var handler in HandlersFor(incomingEvent))
        {
            try
            {
                handler(incomingEvent);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{OwnerName}] Handling {EventName} failed", OwnerName, incomingEvent.GetType().Name);
            }
        }
    }
}
