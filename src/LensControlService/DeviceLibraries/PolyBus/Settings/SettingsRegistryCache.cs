/*
 * Answers whether a setting name is configured as cacheable, using a name set built once from
 * options at construction and not changed afterwards.
 */
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// Implementation that loads cacheable setting names from DeviceSettingsOptions.CacheableSettings.
/// </summary>
public sealed class SettingsRegistryCache : ISettingsRegistryCache
{
    private readonly HashSet<string> cacheableSettings;

    public SettingsRegistryCache(IOptions<DeviceSettingsOptions> options)
    {
        var settings = options.Value.CacheableSettings ?? Array.Empty<string>();
        // Lookups ignore case, so "Volume" and "VOLUME" match one entry; a missing list gives an
        // empty set, so nothing is cacheable.
        cacheableSettings = new HashSet<string>(settings, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsSettingCacheable(string settingName)
    {
        return cacheableSettings.Contains(settingName);
    }

    public int Count => cacheableSettings.Count;
}
