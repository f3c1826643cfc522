/*
 * Decides whether and how long a GraphQL query result is cached, and derives the cache key for a
 * request. Keys hash the query text plus its serialized variables. Durations come from ordered
 * configuration rules matched by substring, and the settings are read once at construction.
 */
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache
{ 
	public class CacheConfigurationProvider : ICacheConfigurationProvider
	{
		public bool IsMemoryTrackingEnabled { get; private set; }
		private readonly MemoryCacheConfiguration settings;

		public CacheConfigurationProvider(IOptions<MemoryCacheConfiguration> options)
		{
			settings = options.Value;
			IsMemoryTrackingEnabled = options.Value.EnableMemoryTracking;
		}

		public static string GenerateCacheKey(GraphQL.GraphQLRequest request)
		{
			var keyBuilder = new StringBuilder();
			keyBuilder.Append(request.Query);

			if (request.Variables != null)
			{
				var jsonVariables = JsonSerializer.Serialize(request.Variables, DefaultJsonOptions.Serialize);
				keyBuilder.Append(jsonVariables);
			}

			// SHA-256 gives 32 bytes, so the Base64 key is always 44 characters; identical query
			// text and variables give the same key, and null Variables hash the query alone.
			return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(keyBuilder.ToString())));
		}

		public TimeSpan? GetCacheDurationForQuery(string query)
		{
			// Exclusions are checked first, so a query matching both an exclusion and a duration
			// rule gets null and is not cached.
			if (settings.ExcludeContaining.Any(exclude => query.Contains(exclude, StringComparison.OrdinalIgnoreCase)))
				return null;

			// Rules are tried in configured order and the first substring match wins: with rules
			// for "firmware" then "firmwareVersions", a query naming firmwareVersions gets the
			// first rule's duration.
			foreach (var rule in settings.DurationRules)
			{
				if (query.Contains(rule.ContainsName, StringComparison.OrdinalIgnoreCase))
					return rule.DurationInHours;
			}

			return settings.DefaultDurationInHours;
		}
		public static Match ExtractTwoFirstWordsPartFromQuery(string query)
		{
			// Captures from the first run of letters through the next one plus trailing symbols:
			// "query GetFirmware($pid: String)" yields "query GetFirmware($".
			string pattern = @"^\s*(\p{L}+[^\p{L}\s]*[\s\S]*?\p{L}+[^\p{L}\s]*)";
			return Regex.Match(query, pattern);
		}
	}  
}
