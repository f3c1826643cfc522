namespace LensControlService.Utilities.ConfigurationOptions;

public class DeviceSettingsOptions
{
  public const string OptionsSection = "DeviceSettings";

  /// <summary>
  /// Whole seconds; 15 applies when the setting is absent from configuration.
  /// </summary>
  public long MaximumSlewSeconds { get; set; } = 15;

  /// <summary>
  /// Time-to-live, in seconds, of the device-setting value cache used by
  /// <see cref="LensControlService.Device.DeviceSettingsController"/> to avoid
  /// re-querying settings that are known not to change between queries.
  /// </summary>
  public double SettingValueCacheTtlSeconds { get; set; } = 2.0;

  /// <summary>
  /// Setting names that may be served from the cache. Empty disables caching entirely
  /// (every query falls through to the device backend). Property names are returned by
  /// <c>LibraryInterface.GetSettingNames()</c>.
  /// </summary>
  public string[] CacheableSettings { get; set; } = Array.Empty<string>();
}
