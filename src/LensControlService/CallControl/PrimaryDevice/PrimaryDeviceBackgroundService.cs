/*
 * Connects the event bus to the primary-device repository. Incoming attach, detach,
 * primary-update, set and get messages are passed to repository methods, and the repository's
 * three events are published back onto the bus as outgoing messages. Data flows from a bus message
 * to a handler, then to a repository method, then possibly to a repository event, and finally to
 * Publish. InitializeAsync wires up both directions and Shutdown detaches the repository handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.PrimaryDevice;

public sealed class PrimaryDeviceBackgroundService(
    ILogger<PrimaryDeviceBackgroundService> logger,
    IBus eventBus,
    IPrimaryDeviceRepository repository,
    TimeSpan? taskCompletionTimeout = null)
    : EventHandlingBackgroundService(logger, "PrimaryDeviceBackgroundService", eventBus, taskCompletionTimeout)
{
    /// <summary>
    /// Kept in a field so the same instance is used to subscribe in InitializeAsync and to
    /// unsubscribe in Shutdown.
    /// </summary>
    private readonly IPrimaryDeviceRepository repository = repository;

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Repository events are hooked before the bus handlers are registered, so an event raised
        // while handling the first message already has a publisher attached.
        repository.PrimaryDeviceSet += OnPrimaryDeviceSet;
        repository.SetPrimaryDevice += OnSetPrimaryDevice;
        repository.GetPrimaryDevice += OnGetPrimaryDevice;
        subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
        subscription.RegisterBlocking<PrimaryDeviceUpdated>(HandlePrimaryDeviceUpdated);
        subscription.RegisterBlocking<SetPrimaryDeviceRequested>(HandleSetPrimaryDeviceRequested);
        subscription.RegisterBlocking<GetPrimaryDeviceRequested>(HandleGetPrimaryDeviceRequested);
        // Nothing here is asynchronous; this await only satisfies the async override.
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // The repository is a singleton. Without these removals it would keep referencing this
        // service and calling Publish after shutdown.
        repository.PrimaryDeviceSet -= OnPrimaryDeviceSet;
        repository.SetPrimaryDevice -= OnSetPrimaryDevice;
        repository.GetPrimaryDevice -= OnGetPrimaryDevice;
    }

    private void HandleDeviceAttached(DeviceAttached attached)
    {
        repository.OnDeviceAttached(attached.Properties);
    }

    private void HandleDeviceDetached(DeviceDetached detached)
    {
        repository.OnDeviceDetached(detached.Properties);
    }

    private void HandlePrimaryDeviceUpdated(PrimaryDeviceUpdated update)
    {
        // DeviceId is passed on as a path. The repository compares it against the stored USB bus
        // paths, not against device ids.
        repository.OnPrimaryDevicePathUpdated(update.DeviceId);
    }

    private void HandleSetPrimaryDeviceRequested(SetPrimaryDeviceRequested incomingRequest)
    {
        repository.OnSetPrimaryDeviceRequest(incomingRequest.DeviceId);
    }

    private void HandleGetPrimaryDeviceRequested(GetPrimaryDeviceRequested request)
    {
        repository.OnGetPrimaryDeviceRequest();
    }

    private void OnPrimaryDeviceSet(CallControlPrimaryDevice primaryDevice)
    {
        // Raised when the repository resolves the primary path to an attached device id.
        subscription.Publish(new NewPrimaryDeviceSet
        {
            Data = primaryDevice
        });
    }

    private void OnSetPrimaryDevice(CallControlPrimaryDevice primaryDevice)
    {
        // Asks elsewhere to make this attached device the primary. The repository's own primary
        // path changes only when a later PrimaryDeviceUpdated arrives.
        subscription.Publish(new SetPrimaryDevice
        {
            Data = primaryDevice
        });
    }

    private void OnGetPrimaryDevice()
    {
        // Raised when the repository cannot answer a get request from its own state.
        subscription.Publish(new GetPrimaryDevice());
    }
}
