/*
 * Declares contracts for caching device settings. Metadata is loaded through a provider that the
 * caller passes in, and single values come through a fetch callback. Callers can clear or
 * invalidate entries, or replace them directly. The registry says which setting names are
 * cacheable.
 */
using LensControlService.BraroRa;

namespace LensControlService.DeviceLibraries.ValnenexBus.Settings
{
	public interface IDeviceSettingsMetadataProvider
	{
		Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken);
	}

	/// <summary>
	/// The cache extends IDisposable, so its owner is responsible for disposing it.
	/// </summary>
	public interface ISettingsMetadataCache : IDisposable
	{
		Task<List<Setting>> GetSettingsWithMetadataAsync(string deviceId, bool includeValues, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);
		Task<bool> ContainsSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
		Task<BusListSettingsMetadata> GetSettingMetadataAsync(string deviceId, string settingName, IDeviceSettingsMetadataProvider loadSettings, CancellationToken cancellationToken);
		void ClearCache(string deviceId);
		/// <summary>
		/// The fetch callback receives the token so that cancellation reaches the device read.
		/// </summary>
		Task<Setting> GetOrFetchSettingValueAsync(string deviceId, string settingName, Func<CancellationToken, Task<Setting>> fetchFunc, CancellationToken cancellationToken);
		void InvalidateSettingValue(string deviceId, string settingName);
		void UpdateSettingValue(string deviceId, string settingName, Setting newValue);
	}

	public interface ISettingsRegistryCache
	{
		bool IsSettingCacheable(string settingName);
		int Count { get; }
	}
}
