namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Keys are kept in a list ordered by last-seen time, oldest at the head, with a dictionary
/// pointing at each key's node; both must always hold the same keys.
/// </summary>
public class LibraryNotificationDebouncer<TKey> : ILibraryNotificationDebouncer<TKey>
{
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan debouncePeriod;
    private readonly int maxNotificationCacheSize;
    private readonly object notificationsLock;

    /// <summary>
    /// Every add goes to the tail, so the head is the oldest entry and cleanup can stop at the
    /// first one still inside the period.
    /// </summary>
    private readonly LinkedList<(TKey, DateTime)> timestamps;
    private readonly Dictionary<TKey, LinkedListNode<(TKey, DateTime)>> nodeLookup;

    private static readonly TimeSpan maxAllowedDebouncePeriod = TimeSpan.FromSeconds(30);

    public LibraryNotificationDebouncer(TimeSpan debouncePeriod, int maxNotificationCacheSize, TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // Allowed range is above zero up to and including 30 seconds.
        if (debouncePeriod <= TimeSpan.Zero || debouncePeriod > maxAllowedDebouncePeriod)
        {
            throw new ArgumentOutOfRangeException(nameof(debouncePeriod), $"{nameof(debouncePeriod)} must be greater than zero and less than or equal to {maxAllowedDebouncePeriod.TotalSeconds} seconds.");
        }
        this.debouncePeriod = debouncePeriod;

        if (maxNotificationCacheSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxNotificationCacheSize), $"{nameof(maxNotificationCacheSize)} must be greater than zero.");
        }
        this.maxNotificationCacheSize = maxNotificationCacheSize;

        this.notificationsLock = new object();
        this.timestamps = [];
        this.nodeLookup = [];
    }

    /// <summary>
    /// Determines whether the previous request with the given key is
    /// temporally distant enough to be processed.
    /// </summary>
    /// <remarks>
    /// Repeats are discarded if they are less than the debounce period after the previous one.
    /// The last seen timestamp for the key is always updated.
    /// </remarks>
    /// <param name="key">The key to be checked.</param>
    /// <returns>
    /// True if the key has not already been processed within the debounce time span,
    /// False otherwise.
    /// </returns>
    public bool ShouldBeProcessed(TKey key)
    {
        DateTime now = this.timeProvider.GetUtcNow().DateTime;

        lock (this.notificationsLock)
        {
            // Expired entries are dropped first, so they never count toward the size limit or
            // match as repeats.
            this.CleanupExpiredEntries(now);

            if (this.nodeLookup.TryGetValue(key, out LinkedListNode<(TKey, DateTime)>? node))
            {
                // The boundary counts as a repeat: with a 1000 ms period and a previous call at 0
                // ms, a call at 1000 ms returns false and one at 1001 ms returns true.
                if ((now - node.Value.Item2).TotalMilliseconds <= this.debouncePeriod.TotalMilliseconds)
                {
                    // Repeat key within debounce period - update timestamp and move to tail
                    this.UpdateTimestampWithinDebouncePeriod(key, now);
                    return false;
                }
                // Otherwise expired
            }

            // New entry: enforce size limit by removing oldest
            this.AddOrUpdateEntry(key, now);
            return true;
        }
    }

    private void CleanupExpiredEntries(DateTime now)
    {
        while (this.timestamps.First != null)
        {
            if ((now - this.timestamps.First.Value.Item2).TotalMilliseconds <= this.debouncePeriod.TotalMilliseconds)
            {
                break; // Head not expired, stop
            }

            // Remove expired head
            LinkedListNode<(TKey, DateTime)> headNode = this.timestamps.First;
            this.timestamps.RemoveFirst();
            this.nodeLookup.Remove(headNode.Value.Item1);
        }
    }

    private void UpdateTimestampWithinDebouncePeriod(TKey key, DateTime timestamp)
    {
        this.AddOrUpdateEntry(key, timestamp);
    }

    private void AddOrUpdateEntry(TKey key, DateTime timestamp)
    {
        // Remove existing if present
        if (this.nodeLookup.TryGetValue(key, out LinkedListNode<(TKey, DateTime)>? existing))
        {
            // The key's old node is removed before the size check, so it is not counted and not
            // evicted separately.
            this.timestamps.Remove(existing);
        }

        // Remove oldest if at/over limit (before adding)
        this.MaintainSizeLimitByRemovingOldEntries(); // Ensures head removed if needed

        // Add new at tail
        LinkedListNode<(TKey, DateTime)> newNode = this.timestamps.AddLast((key, timestamp));
        this.nodeLookup[key] = newNode;
    }

    private void MaintainSizeLimitByRemovingOldEntries()
    {
        // Using >= keeps the count at or below the maximum after the add: at 100 of 100, the head
        // is evicted and the new node brings it back to 100. An evicted key is treated as new on
        // its next call.
        while (this.timestamps.Count >= this.maxNotificationCacheSize && this.timestamps.First != null)
        {
            this.nodeLookup.Remove(this.timestamps.First.Value.Item1);
            this.timestamps.RemoveFirst();
        }
    }
}
