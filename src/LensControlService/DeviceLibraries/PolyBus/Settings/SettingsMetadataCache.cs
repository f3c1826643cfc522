using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.BraroRa;
using LensControlService.Utilities.ConfigurationOptions;
using System.Collections.Concurrent;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// Per-device cache of two things. Setting metadata is loaded once and indexed by name, including
/// compound child names. Single setting values are cached with a TTL and request coalescing, so
/// concurrent fetches of the same setting share one device call.
/// </summary>
public sealed class SettingsMetadataCache : ISettingsMetadataCache, IDisposable
{
    private readonly ILogger logger;
    private readonly ISettingsRegistryCache settingsRegistryCache;

    /// <summary>
    /// Time provider used for all timestamp operations. Inject a fake/frozen TimeProvider in unit tests.
    /// </summary>
    private readonly TimeProvider timeProvider;

    /// <summary>
    /// Entries are created lazily by any lookup, including invalidate and update. They are removed
    /// only by ClearCache or Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceSettingsCache> deviceCache = new();

    /// <summary>
    /// Time-to-live for cached setting values (how long to keep cached results). (derived from DeviceSettingsOptions.SettingValueCacheTtlSeconds)
    /// Setting this to 0 disables caching but preserves request deduplication.
    /// </summary>
    private readonly TimeSpan cacheTtl;
    private readonly bool cachingEnabled;

    // Settings that are excluded from direct fetch trace logging. These are typically frequently polled for information
    // that doesn't make sense to cache - such as participant counts - but also would generate a LARGE amount of log spam
    // if we were to log every direct fetch for these settings.
    private static readonly HashSet<string> settingsExcludedFromDirectFetchTraceLogging = new()
    {
        "Participant Count",
        "Participant Count Interval"
    };

    private bool disposed;

    public SettingsMetadataCache(
        ILogger<SettingsMetadataCache> logger,
        IOptions<DeviceSettingsOptions> options,
        ISettingsRegistryCache settingsRegistryCache,
        TimeProvider? timeProvider = null)
    {
        this.logger = logger;
        this.settingsRegistryCache = settingsRegistryCache;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        var ttlSeconds = options.Value.SettingValueCacheTtlSeconds;
        // Zero or a negative TTL disables value caching. In-flight coalescing still applies.
        this.cachingEnabled = ttlSeconds > 0;
        this.cacheTtl = TimeSpan.FromSeconds(ttlSeconds);

        if (cachingEnabled)
        {
            logger.LogDebug("[SettingCache] Setting value cache enabled with TTL of {TtlSeconds} seconds", ttlSeconds);
        }
        else
        {
            logger.LogDebug("[SettingCache] Setting value cache disabled (TTL=0), only request coalescing is active");
        }
    }

    /// <summary>
    /// Loads all settings with metadata for a device, or returns cached metadata if already loaded (unless includeValues is true).
    /// </summary>
    /// <param name="deviceId">Device identifier</param>
    /// <param name="includeValues">If true, bypasses cache and loads fresh values from device</param>
    /// <param name="loadSettings">Implementation that fetches settings from device</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of settings with metadata</returns>
    public async Task<List<Setting>> GetSettingsWithMetadataAsync(
        string deviceId,
        bool includeValues,
        IDeviceSettingsMetadataProvider loadSettings,
        CancellationToken cancellationToken)
    {
        // Created even when includeValues bypasses the cache below.
        var deviceCache = GetOrCreateDeviceCache(deviceId);

        // If requesting values, always load fresh (don't use cache)
        if (includeValues)
        {
            return await loadSettings.LoadSettingsFromDeviceAsync(deviceId, includeValues, cancellationToken);
        }

        // If metadata already loaded (fast path), return without locking
        if (deviceCache.IsInitialized)
        {
            // Read without the lock. IsInitialized is set only after the dictionary has been
            // populated.
            return GetDistinctSettingsFromCache(deviceCache);
        }

        // Need to load metadata - use lock to prevent multiple simultaneous loads
        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock (another thread may have loaded it)
            if (deviceCache.IsInitialized)
            {
                return GetDistinctSettingsFromCache(deviceCache);
            }

            logger.LogDebug("[{DeviceId}] Loading settings metadata", deviceId);

            // Load settings from device and cache them
            var settings = await loadSettings.LoadSettingsFromDeviceAsync(deviceId, false, cancellationToken);

            // Populate cache and create mapping including compound child settings
            PopulateCacheIncludingCompoundSettings(deviceCache, settings, deviceId);

            // Set only after population succeeded. A failed load leaves it false, so the next call
            // retries.
            deviceCache.IsInitialized = true;

            // Store function for lazy loading if needed later
            deviceCache.LoadSettingsFunction = (id, includeVals, ct) =>
                loadSettings.LoadSettingsFromDeviceAsync(id, includeVals, ct);

            logger.LogInformation("[{DeviceId}] Settings metadata cache initialized with {Count} unique settings",
                deviceId, settings.Count);
            // Returns the list exactly as loaded. Later calls return distinct values from the
            // dictionary instead, where same-named settings collapse to the first one.
            return settings;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to load and cache settings metadata", deviceId);
            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    /// <summary>
    /// Checks if a setting name exists in the cached metadata.
    /// </summary>
    /// <param name="deviceId">Device identifier</param>
    /// <param name="settingName">Setting name to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if setting exists in cache</returns>
    public async Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        var deviceCache = GetOrCreateDeviceCache(deviceId);

        // If cache is initialized, check without locking
        if (deviceCache.IsInitialized)
        {
            // Exact, case-sensitive key match. GetSettingMetadataAsync matches names ignoring
            // case.
            return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
        }

        // Cache not initialized - try to initialize it lazily
        await deviceCache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            if (deviceCache.IsInitialized)
            {
                return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // If we have a load function, try to initialize the cache
            if (deviceCache.LoadSettingsFunction != null)
            {
                logger.LogDebug("[{DeviceId}] Initializing settings metadata cache during ContainsSettingAsync", deviceId);

                var settings = await deviceCache.LoadSettingsFunction(deviceId, false, cancellationToken);
                PopulateCacheIncludingCompoundSettings(deviceCache, settings, deviceId);
                deviceCache.IsInitialized = true;

                logger.LogInformation("[{DeviceId}] Settings metadata cache initialized during ContainsSettingAsync with {Count} settings",
                    deviceId, deviceCache.SettingNameSettingPairs.Count);

                return deviceCache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // No load function available - cannot initialize cache
            logger.LogDebug("[{DeviceId}] Cannot initialize settings metadata cache - no load function available", deviceId);
            // By design, if we can't verify, we allow it to proceed.
            // This is a safety measure to prevent false negatives when validation is not possible.
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to check if setting {SettingName} exists", deviceId, settingName);
            throw;
        }
        finally
        {
            deviceCache.InitializationLock.Release();
        }
    }

    /// <summary>
    /// Retrieves metadata for a specific setting from the device's cache.
    /// </summary>
    /// <param name="deviceId">Device identifier</param>
    /// <param name="settingName">Setting name to retrieve metadata for</param>
    /// <param name="loadSettings">Implementation that fetches settings from device</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Metadata for the specified setting, or null if not found</returns>
    public async Task<BusListSettingsMetadata?> GetSettingMetadataAsync(
        string deviceId,
        string settingName,
        IDeviceSettingsMetadataProvider loadSettings,
        CancellationToken cancellationToken)
    {
        try
        {
            var allSettings = await GetSettingsWithMetadataAsync(deviceId, false, loadSettings, cancellationToken);
            // Case-insensitive, first match wins. Compound child names are not searched here, only
            // top-level names.
            var setting = allSettings.FirstOrDefault(s =>
                s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase));

            return setting?.Meta;
        }
        catch (OperationCanceledException)
        {
            // Preserve cancellation signal - let the caller decide how to proceed.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[{DeviceId}] Failed to retrieve metadata for setting {SettingName}",
                deviceId, settingName);
            return null;
        }
    }

    /// <summary>
    /// Gets or creates cache for a device.
    /// </summary>
    private DeviceSettingsCache GetOrCreateDeviceCache(string deviceId)
    {
        return deviceCache.GetOrAdd(deviceId, _ => new DeviceSettingsCache());
    }

    /// <summary>
    /// Gets distinct settings from cache.
    /// </summary>
    private static List<Setting> GetDistinctSettingsFromCache(DeviceSettingsCache cache)
    {
        // Child names map to the same parent instance, so Distinct returns each parent once.
        return cache.SettingNameSettingPairs.Values.Distinct().ToList();
    }

    /// <summary>
    /// Extracts compound child setting names and adds them to the cache as mappings to their parent settings.
    /// Compound settings have a Meta.Type of "compound" with a Meta.Compound array containing child setting names.
    /// </summary>
    /// <param name="deviceCache">Device's settings cache</param>
    /// <param name="settings">Settings loaded from device</param>
    /// <param name="deviceId">Device identifier (for logging)</param>
    private void PopulateCacheIncludingCompoundSettings(DeviceSettingsCache deviceCache, List<Setting> settings, string deviceId)
    {
        // Clear any existing entries
        deviceCache.SettingNameSettingPairs.Clear();

        foreach (var setting in settings)
        {
            // Add the primary setting
            deviceCache.SettingNameSettingPairs.TryAdd(setting.Name, setting);

            // If this is a compound setting, also add the child setting names as mappings to this setting
            if (setting.Meta?.Type == "compound" &&
                setting.Meta.Compound != null &&
                setting.Meta.Compound.Length > 0)
            {
                foreach (var childSetting in setting.Meta.Compound)
                {
                    if (!string.IsNullOrEmpty(childSetting.Name))
                    {
                        // Map the child setting name to the parent setting
                        deviceCache.SettingNameSettingPairs.TryAdd(childSetting.Name, setting);

                        logger.LogDebug(
                            "[{DeviceId}] Added compound child mapping: {ChildName} → {ParentName}",
                            deviceId,
                            childSetting.Name,
                            setting.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears cached metadata for a specific device.
    /// </summary>
    public void ClearCache(string deviceId)
    {
        // Drops metadata and cached values together and disposes that device's lock.
        if (deviceCache.TryRemove(deviceId, out var cache))
        {
            cache.Dispose();
            logger.LogDebug("[{DeviceId}] Cleared settings metadata cache", deviceId);
        }
    }

    /// <summary>
    /// Disposes all per-device cache resources.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        foreach (var cache in deviceCache.Values)
        {
            cache.Dispose();
        }

        deviceCache.Clear();
        disposed = true;
    }

    // ------------------------------------------------------------------------
    // Setting Value Caching Methods (Request Coalescing + Time-Based)
    // ------------------------------------------------------------------------

    /// <summary>
    /// Gets a cached setting value or fetches it from the device if not available or expired.
    /// Implements request coalescing to prevent duplicate simultaneous requests.
    /// </summary>
    public async Task<Setting> GetOrFetchSettingValueAsync(
        string deviceId,
        string settingName,
        Func<CancellationToken, Task<Setting>> fetchFunc,
        CancellationToken cancellationToken)
    {
        // Check if setting is cacheable - if not, bypass caching entirely and fetch directly
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            if (!ShouldSkipDirectFetchTraceLog(settingName))
            {
                logger.LogTrace("[SettingCache] Setting {SettingName} is not registered for caching, fetching directly from device {DeviceId}", settingName, deviceId);
            }
            return await fetchFunc(cancellationToken);
        }

        // The key is the setting name alone. Devices are separated by their own dictionaries.
        var deviceCache = GetOrCreateDeviceCache(deviceId);
        var cacheKey = settingName;

        // Check if we have a cached entry and whether it's valid
        var existingEntryResult = await TryGetFromExistingCacheEntryAsync(deviceCache, cacheKey, settingName, deviceId);
        // Null means a miss, an expired value, or a completed entry removed because caching is
        // disabled.
        if (existingEntryResult != null)
        {
            return existingEntryResult;
        }

        // No cached entry - fetch from device
        return await FetchAndCacheAsync(deviceCache, cacheKey, settingName, deviceId, fetchFunc, cancellationToken);
    }

    private static bool ShouldSkipDirectFetchTraceLog(string settingName)
    {
        return settingsExcludedFromDirectFetchTraceLogging.Contains(settingName);
    }

    private async Task<Setting?> TryGetFromExistingCacheEntryAsync(
        DeviceSettingsCache deviceCache,
        string cacheKey,
        string settingName,
        string deviceId)
    {
        if (!deviceCache.SettingValues.TryGetValue(cacheKey, out var existingEntry))
        {
            return null;
        }

        // Case 1: There's an in-flight request (any TTL) - await it
        if (existingEntry.FetchTask != null && !existingEntry.FetchTask.IsCompleted)
        {
            logger.LogTrace("[SettingCache] Request coalescing: Awaiting in-flight fetch for {SettingName} on device {DeviceId}", settingName, deviceId);
            return await existingEntry.FetchTask;
        }

        // Case 2: Caching is enabled and there's a completed entry - check if value is still within TTL
        if (cachingEnabled && existingEntry.CachedResult != null)
        {
            var utcNow = timeProvider.GetUtcNow();
            // Example: stored at t=0 with a 30 s TTL. A read at t=29 s is a hit. A read at t=31 s
            // removes the entry and refetches.
            var age = utcNow.UtcDateTime - existingEntry.CachedAt;
            if (age < cacheTtl)
            {
                logger.LogTrace("[SettingCache] Cache hit: Returning cached value for {SettingName} on device {DeviceId} (age: {AgeMs}ms)",
                    settingName, deviceId, age.TotalMilliseconds);
                return existingEntry.CachedResult;
            }

            // TTL expired - remove this entry so a new value is fetched
            logger.LogTrace("[SettingCache] Cache expired: TTL exceeded for {SettingName} on device {DeviceId} (age: {AgeMs}ms > TTL: {TtlMs}ms)",
                settingName, deviceId, age.TotalMilliseconds, cacheTtl.TotalMilliseconds);
            deviceCache.SettingValues.TryRemove(cacheKey, out _);
        }
        // Case 3: Caching is disabled but there's a completed entry
        else if (!cachingEnabled && existingEntry.CachedResult != null)
        {
            logger.LogTrace("[SettingCache] Caching disabled: Removing completed entry for {SettingName} on device {DeviceId} to allow fresh fetch",
                settingName, deviceId);
            deviceCache.SettingValues.TryRemove(cacheKey, out _);
        }

        return null;
    }

    private async Task<Setting> FetchAndCacheAsync(
        DeviceSettingsCache deviceCache,
        string cacheKey,
        string settingName,
        string deviceId,
        Func<CancellationToken, Task<Setting>> fetchFunc,
        CancellationToken cancellationToken)
    {
        // Create a task completion source FIRST - other threads will await this
        var fetchTaskCompletionSource = new TaskCompletionSource<Setting>(TaskCreationOptions.RunContinuationsAsynchronously);

        var tempEntry = new CachedSettingValue
        {
            FetchTask = fetchTaskCompletionSource.Task,
            CachedResult = null,
            CachedAt = timeProvider.GetUtcNow().UtcDateTime
        };

        // Store placeholder so other threads know a fetch is in progress
        var actualEntry = deviceCache.SettingValues.GetOrAdd(cacheKey, tempEntry);

        // If someone else beat us, await their task instead of fetching
        if (actualEntry != tempEntry)
        {
            logger.LogTrace("[SettingCache] Request coalescing: Another thread initiated fetch for {SettingName} on device {DeviceId}",
                settingName, deviceId);
            // Waiters depend on the owner's cancellation token. If the owner is cancelled, they
            // fail with it.
            return await actualEntry.FetchTask!;
        }

        // We own this fetch - do the actual work
        logger.LogTrace("[SettingCache] Cache miss: Fetching {SettingName} from device {DeviceId}", settingName, deviceId);

        try
        {
            var setting = await fetchFunc(cancellationToken);

            // Store completed result WITH a CachedAt timestamp so TTL expiry is honored.
            var completedEntry = new CachedSettingValue
            {
                FetchTask = null,
                CachedResult = setting,
                CachedAt = timeProvider.GetUtcNow().UtcDateTime
            };

            // Replace our placeholder with the completed result
            deviceCache.SettingValues.TryUpdate(cacheKey, completedEntry, actualEntry);

            // NOW complete the task - other threads waiting will get the result
            fetchTaskCompletionSource.SetResult(setting);

            logger.LogDebug("[SettingCache] Stored value for {SettingName} on device {DeviceId}", settingName, deviceId);

            return setting;
        }
        catch (Exception ex)
        {
            // Remove the failed entry so future requests will retry
            deviceCache.SettingValues.TryRemove(cacheKey, out _);

            // Complete the task with exception so waiting threads also fail
            fetchTaskCompletionSource.SetException(ex);
            throw;
        }
    }

    /// <inheritdoc/>
    public void InvalidateSettingValue(string deviceId, string settingName)
    {
        // Skip caching for non-cacheable settings - no cache to invalidate
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            return;
        }

        var deviceCache = GetOrCreateDeviceCache(deviceId);
        // Only the cached value is dropped. Metadata is untouched.
        if (deviceCache.SettingValues.TryRemove(settingName, out _))
        {
            logger.LogDebug("[SettingCache] Invalidated cached value for {SettingName} on device {DeviceId}", settingName, deviceId);
        }
    }

    /// <inheritdoc/>
    public void UpdateSettingValue(string deviceId, string settingName, Setting newValue)
    {
        // Skip caching for non-cacheable settings - nothing to update
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            return;
        }

        var deviceCache = GetOrCreateDeviceCache(deviceId);

        // Create a new entry with the updated value
        var updatedEntry = new CachedSettingValue
        {
            FetchTask = null,
            CachedResult = newValue,
            CachedAt = timeProvider.GetUtcNow().UtcDateTime
        };

        // Overwrites any entry, including an in-flight placeholder. The owning fetch's TryUpdate
        // then fails and this value stays, while that fetch's waiters still receive the fetched
        // result.
        deviceCache.SettingValues.AddOrUpdate(settingName, updatedEntry, (_, _) => updatedEntry);
        logger.LogDebug("[SettingCache] Updated cached value for {SettingName} on device {DeviceId}", settingName, deviceId);
    }

    /// <summary>
    /// Per-device cache for settings metadata and values.
    /// Each device gets its own cache to prevent cross-device issues.
    /// </summary>
    private class DeviceSettingsCache : IDisposable
    {
        private bool disposed;

        public ConcurrentDictionary<string, Setting> SettingNameSettingPairs { get; } = [];
        public ConcurrentDictionary<string, CachedSettingValue> SettingValues { get; } = [];
        /// <summary>
        /// One initializer per device at a time.
        /// </summary>
        public SemaphoreSlim InitializationLock { get; } = new(1, 1);
        public bool IsInitialized { get; set; }
        public Func<string, bool, CancellationToken, Task<List<Setting>>>? LoadSettingsFunction { get; set; }

        public void Dispose()
        {
            if (!disposed)
            {
                InitializationLock.Dispose();
                disposed = true;
            }
        }
    }

    /// <summary>
    /// Internal class to wrap cached values with in-flight fetch tracking.
    /// This prevents duplicate simultaneous requests for the same setting (request coalescing).
    /// The CachedAt timestamp is used to enforce TTL expiry on subsequent reads.
    /// </summary>
    private class CachedSettingValue
    {
        /// <summary>
        /// Pending fetch that concurrent callers await; null once the value has been stored.
        /// </summary>
        public Task<Setting>? FetchTask { get; init; }
        public Setting? CachedResult { get; init; }
        /// <summary>
        /// For a placeholder this is the fetch start. TTL is checked only once CachedResult is set.
        /// </summary>
        public DateTime CachedAt { get; init; }
    }
}
