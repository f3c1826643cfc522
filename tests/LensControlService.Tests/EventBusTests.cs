/*
 * Checks that a subscriber on the concurrent bus runs every handler registered for an event type,
 * that blocking handlers see events in publish order, and that events without a handler are passed
 * over.
 */
using LensControlService.Events;
using LensControlService.Events.Implementation;
using Microsoft.Extensions.Logging.Abstractions;

namespace LensControlService.Tests;

public class EventBusTests
{
    private record Ping(int Number) : IEvent;

    private record Pong : IEvent;

    [Fact]
    public async Task EveryHandlerOfASubscriberGetsThePublishedEventsInOrder()
    {
        var bus = new ConcurrentBus(NullLogger<ConcurrentBus>.Instance);
        using var publisher = bus.Subscribe("publisher");
        using var subscriber = bus.Subscribe("subscriber");
        var blocking = new List<int>();
        var nonBlocking = new TaskCompletionSource<int>();
        subscriber
            .RegisterBlocking<Ping>(ping => blocking.Add(ping.Number))
            .RegisterNonBlocking<Ping>(async ping => { await Task.Yield(); if (ping.Number == 2) { nonBlocking.SetResult(ping.Number); } });
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var loop = subscriber.WaitForEventsAsync(cancellation.Token);

        // The subscriber registers nothing for Pong, so this event reaches no handler and does not
        // disturb the Ping order.
        publisher.Publish(new Pong());
        publisher.Publish(new Ping(1));
        publisher.Publish(new Ping(2));

        Assert.Equal(2, await nonBlocking.Task.WaitAsync(cancellation.Token));
        // Waits for the non-blocking handlers to finish before the blocking list is read.
        subscriber.WaitForAsyncHandlersToComplete(cancellation.Token);
        Assert.Equal([1, 2], blocking);
        cancellation.Cancel();
        // Cancelling ends the loop with OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }
}
