using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace LensControlService.Events;

/// <summary>
/// Provides a class that can publish events to the event bus.
/// </summary>
// Note: Should not be sealed because it is meant to be subclassed.
public abstract class EventProducingBackgroundService : EventBusSubscribedBackgroundService
{
    protected EventProducingBackgroundService(ILogger logger, string name, IBus eventBus,
        TimeSpan? shutdownTimeout = null) : base(logger, name, eventBus, shutdownTimeout)
    { }

    /// <summary>
    /// Runs the service.
    /// </summary>
    /// <inheritdoc/>
    protected sealed override async Task RunAsync(CancellationToken gracefulShutdownToken)
    {
        // After any swallowed exception the token is re-checked, so the method returns only once
        // graceful shutdown is requested.
        while (!gracefulShutdownToken.IsCancellationRequested)
        {
            try
            {
                logger.LogDebug("Blocking");
                // A delay of -1 waits indefinitely, so only cancellation of the shutdown token
                // ends it.
                await Task.Delay(-1, gracefulShutdownToken);
            }
            catch
            {
                // ignored
            }
        }
        logger.LogDebug("Blocking cancelled");
    }
}
