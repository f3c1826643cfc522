/*
 * Counts in-flight requests per request id under one lock, so that at most two run at once for the
 * same id. Each successful TryRegisterRequest must be balanced by exactly one RequestFinished,
 * which decrements the count and drops the entry at zero. A refused registration must not be
 * followed by RequestFinished, or it would release another caller's slot.
 */
using System.Collections.Generic;

namespace LensControlService.Devices;

internal class MultipleRequestsLimiter
{
    public const int MaxOngoingRequests = 2;
    private readonly object ongoingRequestLock = new object();

    private readonly Dictionary<string, int> ongoingRequests = new Dictionary<string, int>();

    public bool TryRegisterRequest(string requestId)
    {
        lock (ongoingRequestLock)
        {
            // The check and the increment sit inside the same lock, so two callers cannot both see
            // a count of 1 and register a third request.
            var ongoingRequestCount = ongoingRequests.GetValueOrDefault(requestId, 0);
            if (ongoingRequestCount >= MaxOngoingRequests)
            {
                return false;
            }

            ongoingRequests[requestId] = ongoingRequestCount + 1;
        }

        return true;
    }

    public void RequestFinished(string requestId)
    {
        lock (ongoingRequestLock)
        {
            // Unknown ids are ignored, so a stray call cannot create a negative entry.
            if (!ongoingRequests.ContainsKey(requestId))
            {
                return;
            }

            ongoingRequests[requestId]--;

            if (ongoingRequests[requestId] <= 0)
            {
                ongoingRequests.Remove(requestId);
            }
        }
    }
}
