/*
 * Declares a disposable subscription with a key and a settable owner name, which receives pushed
 * events through TryPush.
 */
using System;

namespace LensControlService.Events.Implementation;

public interface IConcurrentSubscription : ISubscription, IDisposable
{
    string OwnerName { get; set; }

    string Key { get; }

    bool TryPush(IConcurrentSubscription source, IEvent incomingEvent);
}
