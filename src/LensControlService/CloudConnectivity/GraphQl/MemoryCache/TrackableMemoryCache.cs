/*
 * Wraps IMemoryCache so that a value is stored only when the configuration provider gives its
 * query a non-zero lifetime. It optionally logs approximate heap growth for each insertion. The
 * query text is used only to pick the lifetime and for logging, while the key is what gets stored.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache
{
	public class TrackableMemoryCache : ITrackableMemoryCache
	{
		private readonly IMemoryCache innerCache;
		private readonly ILogger<TrackableMemoryCache> logger;
		private readonly ICacheConfigurationProvider cacheConfigurationProvider;

		public TrackableMemoryCache(IMemoryCache innerCache, ILogger<TrackableMemoryCache> logger, ICacheConfigurationProvider cacheConfigurationProvider)
		{
			this.innerCache = innerCache;
			this.logger = logger;
			this.cacheConfigurationProvider = cacheConfigurationProvider;
		}

		public void Set<T>(string query, string key, T value)
		{
			// Evaluated once, so both memory readings are taken or neither is.
			bool isLoggingActive = cacheConfigurationProvider.IsMemoryTrackingEnabled && logger.IsEnabled(LogLevel.Information);

			TimeSpan? duration = cacheConfigurationProvider.GetCacheDurationForQuery(query);

			// Null and zero both mean the value is dropped, so a later TryGetValue with this key
			// misses.
			if (!duration.HasValue || duration.Value == TimeSpan.Zero)
			{
				Match extractedPart = CacheConfigurationProvider.ExtractTwoFirstWordsPartFromQuery(query);
				logger.LogDebug("Skipping cache for query starting with '{ExtractedWords}' due to exclusion rules.", extractedPart);
				return;
			}

			long memBefore = 0;
			if (isLoggingActive)
			{
				// Passing false avoids forcing a collection, so the reading is cheap but
				// approximate.
				memBefore = GC.GetTotalMemory(false);
			}

			innerCache.Set(key, value, duration.Value);

			if (isLoggingActive)
			{
				long memAfter = GC.GetTotalMemory(false);
				// Other threads' allocations or a collection in between can skew the difference or
				// even make it negative.
				long difference = memAfter - memBefore;

				logger.LogInformation(
					"Cached key '{Key}' with expiration {Value}. Memory increased by {Diff} bytes. Current usage: {AfterMem} bytes.",
					key, duration.Value, difference, memAfter);
			}
		}

		public bool TryGetValue<T>(object key, out T? value)
		{
			var success = innerCache.TryGetValue(key, out var untypedValue);
			// Lookups must pass the same key string given to Set; a stored value of another type
			// makes the cast throw InvalidCastException.
			value = success ? (T?)untypedValue : default;
			return success;
		}
	}
}
