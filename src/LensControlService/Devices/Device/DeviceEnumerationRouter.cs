using LensControlService.DeviceLibraries;

namespace LensControlService.Devices.Device;

/// <summary>
/// Router that decorates <see cref="IDeviceEnumeration"/> to provide differentiation between device-specific and 
/// repository subscriptions for <see cref="Attached"/> and <see cref="Detached"/> notifications.
/// </summary>
internal sealed class DeviceEnumerationRouter : IDeviceEnumeration, IDisposable
{
    /// <summary>
    /// The decorated device enumeration.
    /// </summary>
    private readonly IDeviceEnumeration polyBusLibrary;

    /// <summary>
    /// The handlers list for attach events.
    /// </summary>
    private readonly List<Func<DeviceNotificationData, bool>> deviceAttachedHandlers = [];

    /// <summary>
    /// The lock guarding the handlers list for attach events.
    /// </summary>
    private readonly ReaderWriterLockSlim attachedHandlersLock = new();

    /// <summary>
    /// The handlers list for detach events.
    /// </summary>
    private readonly List<Func<DeviceNotificationData, bool>> deviceDetachedHandlers = [];

    /// <summary>
    /// The lock guarding the handlers list for detach events.
    /// </summary>
    private readonly ReaderWriterLockSlim detachedHandlersLock = new();

    public DeviceEnumerationRouter(IDeviceEnumeration polyBusLibrary)
    {
        this.polyBusLibrary = polyBusLibrary;
        // Subscribes for the router's whole lifetime. Dispose removes both subscriptions again.
        this.polyBusLibrary.Attached += OnAttached;
        this.polyBusLibrary.Detached += OnDetached;
    }

    /// <summary>
    /// The <see cref="IDeviceEnumeration.Enumerated"/> Event forwarder.
    /// </summary>
    public event Action<IEnumerable<DeviceNotificationData>> Enumerated
    {
        // Enumerated is passed straight through with no routing, so subscribers are attached to
        // the decorated library itself.
        add => polyBusLibrary.Enumerated += value;
        remove => polyBusLibrary.Enumerated -= value;
    }

    /// <summary>
    /// Attached event, based on the type of the subscriber. If target type is <see cref="IDevice"/> it is a 
    /// device-specific event subscriber which registered by device itself. Otherwise, it is a repository subscriber.
    /// </summary>
    public event Func<DeviceNotificationData, bool>? Attached
    {
        add
        {
            if (value == null)
            {
                return;
            }

            // Only delegates whose Target is an IDevice instance, such as a method group on the
            // device, count as device handlers. A lambda with captured locals has a closure object
            // as Target and lands in the repository slot.
            if (value.Target is IDevice)
            {
                attachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceAttachedHandlers.Add(value);
                }
                finally
                {
                    attachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                // The repository slot holds a single handler, so a second non-device subscriber
                // replaces the first instead of being combined with it.
                repositoryAttachedHandler = value;
            }
        }

        remove
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                attachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceAttachedHandlers.Remove(value);
                }
                finally
                {
                    attachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                // Clears the repository slot whichever non-device delegate is passed, even one
                // that was never added.
                repositoryAttachedHandler = null;
            }
        }
    }

    /// <summary>
    /// Detached event, based on the type of the subscriber. If target type is <see cref="IDevice"/> it is a 
    /// device-specific event subscriber which registered by device itself. Otherwise, it is a repository subscriber.
    /// </summary>
    public event Func<DeviceNotificationData, bool>? Detached
    {
        add
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                detachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceDetachedHandlers.Add(value);
                }
                finally
                {
                    detachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                repositoryDetachedHandler = value;
            }
        }

        remove
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                detachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceDetachedHandlers.Remove(value);
                }
                finally
                {
                    detachedHandlersLock.ExitWriteLock();
                }
            }
            else
            {
                repositoryDetachedHandler = null;
            }
        }
    }

    /// <summary>
    /// The repository slots are not guarded by the locks. OnAttached and OnDetached read them once
    /// per notification.
    /// </summary>
    private Func<DeviceNotificationData, bool>? repositoryAttachedHandler;

    private Func<DeviceNotificationData, bool>? repositoryDetachedHandler;

    ///<inheritdoc/>
    public void Dispose()
    {
        // Unsubscribes before disposing the locks, so no new notifications start using them.
        polyBusLibrary.Attached -= OnAttached;
        polyBusLibrary.Detached -= OnDetached;

        attachedHandlersLock?.Dispose();
        detachedHandlersLock?.Dispose();
    }

    /// <summary>
    /// Handles attach notifications and routes them to the appropriate list of handlers.
    /// </summary>
    private bool OnAttached(DeviceNotificationData eventData)
    {
        return OnEvent(deviceAttachedHandlers, attachedHandlersLock, repositoryAttachedHandler, eventData);
    }

    /// <summary>
    /// Handles detach notifications and routes them to the appropriate list of handlers.
    /// </summary>
    private bool OnDetached(DeviceNotificationData eventData)
    {
        return OnEvent(deviceDetachedHandlers, detachedHandlersLock, repositoryDetachedHandler, eventData);
    }

    private bool OnEvent(
        List<Func<DeviceNotificationData, bool>> devicesHandlers,
        ReaderWriterLockSlim handlersLock,
        Func<DeviceNotificationData, bool>? repositoryHandler,
        DeviceNotificationData eventData)
    {
        Func<DeviceNotificationData, bool>[] handlersToInvoke;
        handlersLock.EnterReadLock();
        try
        {
            // Copies the list under the read lock and invokes outside it. A handler may then
            // subscribe or unsubscribe without hitting a lock recursion error or changing the list
            // being enumerated.
            handlersToInvoke = [.. devicesHandlers];
        }
        finally
        {
            handlersLock.ExitReadLock();
        }

        // Handlers run in subscription order. The first one returning true claims the
        // notification, and later device handlers and the repository handler are not called.
        foreach (var handler in handlersToInvoke)
        {
            if (handler(eventData))
            {
                return true;
            }
        }

        // The repository handler sees the notification only if no device handler claimed it. If
        // there is none, the result is false.
        return repositoryHandler != null && repositoryHandler(eventData);
    }
}
