using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

/// <summary>
/// Provides a class that can handle events from the event bus.
/// </summary>
// Note: Should not be sealed because it is meant to be subclassed.
public abstract class EventHandlingBackgroundService : EventBusSubscribedBackgroundService
{
    protected EventHandlingBackgroundService(ILogger logger, string name, IBus eventBus,
        TimeSpan? shutdownTimeout = null) : base(logger, name, eventBus, shutdownTimeout)
    { }

    /// <summary>
    /// Runs the service.
    /// </summary>
    /// <inheritdoc/>
    protected sealed override async Task RunAsync(CancellationToken gracefulShutdownToken)
    {
        // Any exception, including cancellation of the shutdown token, is swallowed, so the stop
        // message below is logged however the wait ends.
        try
        {
            logger.LogDebug("Starting processing events");
            await subscription.WaitForEventsAsync(gracefulShutdownToken);
        }
        catch
        {
            // ignored
        }
        logger.LogDebug("Stopped processing events");
    }
}
