/*
 * Collects trace-level diagnostics for a device bus: per-type notification counts, and for each
 * device the time from its first sighting to its first Online state. TrackNotification counts
 * notifications and logs the counters at most once per 60-second interval when they have changed.
 * TrackDeviceState records a device's first-seen time and initial state, then stamps and logs its
 * online time once. LogAllTimingStatistics summarises online and pending devices;
 * ScheduleDeferredLogging runs it once after 60 seconds. Counters live in concurrent dictionaries,
 * while the logged snapshot and interval timestamp are read and written under statsLock.
 */
using System.Collections.Concurrent;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.ValnenexBus.Statistics;

public class DeviceTimingStatistics
{
    /// <summary>
    /// Class to track timing information for device initialization
    /// </summary>
    private class DeviceTimingInfo(string deviceId, DeviceState initialState, DateTime firstSeen)
    {
        public string DeviceId { get; } = deviceId;
        public string DeviceName { get; set; } = string.Empty;
        public DateTime FirstSeen { get; } = firstSeen;
        public DateTime? OnlineTime { get; set; }
        /// <summary>
        /// Stays null until the device is first seen Online; for example, first seen at
        /// 10:00:00.000 and online at 10:00:01.250 gives 1.25 s.
        /// </summary>
        public TimeSpan? TimeToOnline => OnlineTime.HasValue ? OnlineTime.Value - FirstSeen : null;
        public DeviceState InitialState { get; } = initialState;
    }

    // Maps to track timing for device initialization
    private readonly ConcurrentDictionary<string, DeviceTimingInfo> deviceTimingInfo = new();
    private readonly ConcurrentDictionary<string, int> notificationCounters = new();
    /// <summary>
    /// Guards the last-logged snapshot and lastStatsLogged, so that change detection, logging and
    /// snapshotting happen as one step.
    /// </summary>
    private readonly object statsLock = new();
    /// <summary>
    /// Per-type counts as of the last log, compared against notificationCounters to skip logging
    /// when nothing has changed.
    /// </summary>
    private readonly Dictionary<string, int> lastLoggedPerType = new(StringComparer.Ordinal);
    private int lastLoggedTotalNotifications;
    private const int StatsLogIntervalSeconds = 60;
    private int totalNotifications;
    /// <summary>
    /// MinValue makes the very first tracked notification pass the interval check.
    /// </summary>
    private DateTime lastStatsLogged = DateTime.MinValue;
    private readonly ILogger logger;
    /// <summary>
    /// Injectable clock; every timestamp here comes from it, and it falls back to UTC now.
    /// </summary>
    private readonly Func<DateTime> utcNow;

    public DeviceTimingStatistics(ILogger logger, Func<DateTime>? utcNowProvider = null)
    {
        this.logger = logger;
        utcNow = utcNowProvider ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// One-shot and fire-and-forget. The token cancels only the delay, because Task.Run is given no
    /// token and so always starts; other errors are logged at debug level.
    /// </summary>
    public void ScheduleDeferredLogging(CancellationToken cancellationToken = default)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(StatsLogIntervalSeconds), cancellationToken);
                await LogAllTimingStatisticsAsync();
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation exceptions
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Error logging device timing statistics");
            }
        }, CancellationToken.None);
    }

    public void TrackNotification(string notificationType, string deviceId)
    {
        // Empty type or device IDs are counted and reported under "unknown".
        if (string.IsNullOrEmpty(notificationType))
        {
            notificationType = "unknown";
        }

        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = "unknown";
        }

        _ = notificationCounters.AddOrUpdate(notificationType, 1, (_, count) => count + 1);
        _ = Interlocked.Increment(ref totalNotifications);

        var now = utcNow();
        // The unlocked check keeps the common path cheap. The check is repeated under the lock so
        // that only one thread logs per interval.
        if ((now - lastStatsLogged).TotalSeconds >= StatsLogIntervalSeconds)
        {
            lock (statsLock)
            {
                if ((now - lastStatsLogged).TotalSeconds >= StatsLogIntervalSeconds)
                {
                    if (HaveNotificationStatsChanged())
                    {
                        // The log names only the device whose notification crossed the interval,
                        // while the counts cover all devices.
                        LogNotificationStats(deviceId);
                        SnapshotCurrentNotificationStats();
                    }
                    // Advanced even when nothing changed, so the next check waits a full interval
                    // again.
                    lastStatsLogged = now;
                }
            }
        }
    }

    public void TrackDeviceState(string deviceId, string deviceName, DeviceState state)
    {
        // The first call fixes FirstSeen and InitialState; later calls for the same ID leave them
        // unchanged.
        var info = deviceTimingInfo.GetOrAdd(deviceId, id => new DeviceTimingInfo(id, state, utcNow()));
        if (!string.IsNullOrEmpty(deviceName))
        {
            info.DeviceName = deviceName;
        }
        if (state is DeviceState.Online)
        {
            // Only the first transition to Online is timed and logged; going offline and online
            // again keeps the original time.
            if (info.OnlineTime is null)
            {
                info.OnlineTime = utcNow();
                LogDeviceTimingInfo(deviceId);
            }
        }
    }

    /// <summary>
    /// Logs statistics about device initialization timing
    /// Call this periodically to get a summary of initialization performance
    /// </summary>
    public Task LogAllTimingStatisticsAsync()
    {
        return Task.Run(() => LogAllTimingStatistics());
    }

    public void LogAllTimingStatistics()
    {
        lock (statsLock)
        {
            // Returning here also skips the snapshot, so the notification counters stay marked as
            // unlogged.
            if (!logger.IsEnabled(LogLevel.Trace))
            {
                return;
            }

            if (HaveNotificationStatsChanged())
            {
                LogNotificationStats("all");
                SnapshotCurrentNotificationStats();
            }

            // Sorting slowest first makes Take(5) below report the five slowest devices that took
            // over one second.
            var results = deviceTimingInfo.Values
                .Where(t => t.OnlineTime.HasValue)
                .OrderByDescending(t => t.TimeToOnline)
                .ToList();

            var pending = deviceTimingInfo.Values
                .Where(t => !t.OnlineTime.HasValue)
                .ToList();

            // With no device online yet, nothing is logged about timing, even if some devices are
            // pending.
            if (results.Any())
            {
                var avgTime = results.Average(t => t.TimeToOnline!.Value.TotalMilliseconds);
                var maxTime = results.Max(t => t.TimeToOnline!.Value.TotalMilliseconds);
                var minTime = results.Min(t => t.TimeToOnline!.Value.TotalMilliseconds);

                logger.LogTrace("[ValnenexBus] Device initialization statistics - Online devices: {OnlineCount}, Pending devices: {PendingCount}, Average time to online: {AvgTime:F2}ms, Min: {MinTime:F2}ms, Max: {MaxTime:F2}ms",
                    results.Count, pending.Count, avgTime, minTime, maxTime);

                // Log detailed results for slow initializations
                foreach (var slow in results.Where(t => t.TimeToOnline!.Value.TotalSeconds > 1.0).Take(5))
                {
                    logger.LogTrace("[ValnenexBus] Slow device initialization - Device: {DeviceName} ({DeviceId}), Time to online: {TimeToOnline:g}, Initial state: {InitialState}",
                        slow.DeviceName, slow.DeviceId, slow.TimeToOnline, slow.InitialState);
                }
            }
        }
    }

    private bool HaveNotificationStatsChanged()
    {
        // The total is checked first as a quick test; the per-type loop also catches a type that
        // is new since the last snapshot.
        if (totalNotifications != lastLoggedTotalNotifications)
        {
            return true;
        }

        foreach (var kvp in notificationCounters)
        {
            if (!lastLoggedPerType.TryGetValue(kvp.Key, out var previous) || previous != kvp.Value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Must run under statsLock right after logging, so that the next change check compares against
    /// what was just reported.
    /// </summary>
    private void SnapshotCurrentNotificationStats()
    {
        lastLoggedTotalNotifications = totalNotifications;
        lastLoggedPerType.Clear();
        foreach (var kvp in notificationCounters)
        {
            lastLoggedPerType[kvp.Key] = kvp.Value;
        }
    }

    private void LogNotificationStats(string currentDeviceId)
    {
        if (logger.IsEnabled(LogLevel.Trace))
        {
            // The breakdown string is built only when trace logging is enabled.
            var stats = string.Join(", ", notificationCounters.Select(kv => $"{kv.Key}: {kv.Value}"));
            logger.LogTrace("[ValnenexBus] Notification statistics - Total processed: {Total}, {DeviceIdLabel}: {DeviceId}, Breakdown: {Stats}",
                totalNotifications, !string.IsNullOrEmpty(currentDeviceId) ? "Device" : "No specific device", currentDeviceId, stats);
        }
    }

    private void LogDeviceTimingInfo(string deviceId)
    {
        // The indexer throws if the ID is absent; it is called only after TrackDeviceState has
        // added the entry.
        var info = deviceTimingInfo[deviceId];
        if (info.OnlineTime.HasValue)
        {
            var timeToOnline = info.TimeToOnline ?? TimeSpan.Zero;
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("[ValnenexBus] Device online timing - Device: {DeviceName} ({DeviceId}), Initial State: {InitialState}, Time to Online: {TimeToOnline:g}, First Seen: {FirstSeen:HH:mm:ss.fff}, Online At: {OnlineAt:HH:mm:ss.fff}",
                    info.DeviceName, deviceId, info.InitialState, timeToOnline, info.FirstSeen.ToLocalTime(), info.OnlineTime.Value.ToLocalTime());
            }
        }
    }
}
