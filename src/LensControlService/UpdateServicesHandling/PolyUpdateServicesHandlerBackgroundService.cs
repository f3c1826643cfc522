/*
 * Background service whose initialization passes the graceful-shutdown token to the update-service
 * handler. The scan and the watch therefore run inside InitializeAsync.
 */
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.UpdateServicesHandling;

public sealed class PolyUpdateServicesHandlerBackgroundService : EventProducingBackgroundService
{
    private readonly IPolyUpdateServicesHandler polyUpdateServicesHandler;

    public PolyUpdateServicesHandlerBackgroundService(ILogger<PolyUpdateServicesHandlerBackgroundService> logger,
        IBus bus, IPolyUpdateServicesHandler polyUpdateServicesHandler
    ) : base(logger, nameof(PolyUpdateServicesHandlerBackgroundService), bus)
    {
        this.polyUpdateServicesHandler = polyUpdateServicesHandler;
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // This call returns only after the watcher's RunAsync completes, so initialization stays
        // in progress while watching goes on.
        await polyUpdateServicesHandler.DetectAndDisablePolyUpdateServicesAsync(gracefulShutdownToken);
    }
}
