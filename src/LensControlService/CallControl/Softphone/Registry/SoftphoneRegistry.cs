/*
 * Keeps the registered softphones in one dictionary keyed by id and updates it from two blocking
 * event handlers registered at startup. Each handler changes the entry and publishes the result
 * while holding registryLock, so published events follow the order of the changes. Registration
 * changes only display names of known entries, status changes only Enabled and Connected, and
 * GetSiblingIds groups entries whose display names are equal.
 */
using System.Collections.Generic;
using System.Linq;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.Softphone.Registry;

/// <summary>The softphones the clients have registered.</summary>
public interface ISoftphoneRegistry
{
    /// <summary>Gets the ids of the registered softphones that stand for the same softphone as <paramref name="id"/>
    /// (the same display name), <paramref name="id"/> included.</summary>
    IEnumerable<string> GetSiblingIds(string id);
}

/// <summary>Keeps the softphones that clients register and their statuses, and publishes their changes.</summary>
public sealed class SoftphoneRegistry(ILogger<SoftphoneRegistry> logger, IBus eventBus)
    : EventHandlingBackgroundService(logger, "SoftphoneRegistry", eventBus), ISoftphoneRegistry
{
    private readonly Lock registryLock = new();
    /// <summary>
    /// Sorted by id, so the published list and the sibling ids come in id order.
    /// </summary>
    private readonly SortedDictionary<string, SoftphoneData> softphones = [];

    public IEnumerable<string> GetSiblingIds(string id)
    {
        lock (registryLock)
        {
            // An unregistered id has no display name to match, so it is its own only sibling.
            if (!softphones.TryGetValue(id, out var softphone))
            {
                return [id];
            }

            // ToList runs the query inside the lock, because a lazy sequence would read the
            // dictionary after the lock is released. Example: a and c named Teams and b named Zoom
            // give [a, c] for a or c.
            return softphones.Values.Where(s => s.DisplayName == softphone.DisplayName).Select(s => s.Id).ToList();
        }
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        subscription.RegisterBlocking<SoftphonesRegistrationRequested>(HandleSoftphonesRegistrationRequested);
        subscription.RegisterBlocking<SoftphoneStatusChangeRequested>(HandleSoftphoneStatusChangeRequested);
        return Task.CompletedTask;
    }

    private void HandleSoftphonesRegistrationRequested(SoftphonesRegistrationRequested request)
    {
        lock (registryLock)
        {
            foreach (var softphone in request.Softphones)
            {
                // A known entry keeps its Enabled and Connected values and takes only the new
                // display name; an unknown one is stored whole.
                softphones[softphone.Id] = softphones.TryGetValue(softphone.Id, out var known)
                    ? known with { DisplayName = softphone.DisplayName }
                    : softphone;
            }

            logger.LogInformation("Registered softphones: {Softphones}", string.Join(", ", softphones.Values.Select(s => s.DisplayName)));
            // The full list is published after every request, even when nothing changed.
            subscription.Publish(new RegisteredSoftphonesChanged { Softphones = [.. softphones.Values] });
        }
    }

    private void HandleSoftphoneStatusChangeRequested(SoftphoneStatusChangeRequested request)
    {
        lock (registryLock)
        {
            // A status for an unknown id adds the softphone whole, display name included.
            var softphone = softphones.TryGetValue(request.Softphone.Id, out var known)
                ? known with { Enabled = request.Softphone.Enabled, Connected = request.Softphone.Connected }
                : request.Softphone;
            softphones[softphone.Id] = softphone;
            subscription.Publish(new SoftphoneStatusChangeApplied { Softphone = softphone });
        }
    }
}
