/*
 * Builds debouncers from named NotificationDebouncerSettings read through an options monitor.
 * Create fetches the named settings and replaces each non-positive value with a built-in default,
 * logging a warning. It then turns the period into a TimeSpan and constructs a new debouncer.
 * Settings are read on every call, so a configuration change affects only debouncers created
 * afterwards.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A factory for creating <see cref="LibraryNotificationDebouncer{TKey}"/>.
/// </summary>
public class LibraryNotificationDebouncerFactory : ILibraryNotificationDebouncerFactory
{
    private IOptionsMonitor<NotificationDebouncerSettings> optionsMonitor;
    private ILogger<LibraryNotificationDebouncerFactory> logger;
    private TimeProvider? timeProvider;
    private readonly int defaultDebouncePeriodMilliseconds;
    private readonly int defaultMaxNotificationCacheSize;

    public LibraryNotificationDebouncerFactory(
        IOptionsMonitor<NotificationDebouncerSettings> optionsMonitor,
        ILogger<LibraryNotificationDebouncerFactory> logger,
        TimeProvider? timeProvider = null)
    {
        this.optionsMonitor = optionsMonitor;
        this.logger = logger;
        this.timeProvider = timeProvider;
        // These defaults apply when a configured value is missing or not positive; an unset value
        // keeps its record default of -1 and so ends up here.
        this.defaultDebouncePeriodMilliseconds = 1000;
        this.defaultMaxNotificationCacheSize = 100;
    }

    /// <summary>
    /// Creates a debouncer with the specified options name using settings from configuration.
    /// </summary>
    /// <returns>The configured debouncer instance.</returns>
    public ILibraryNotificationDebouncer<TKey> Create<TKey>(string optionsName)
    {
        // An unconfigured name still yields a settings instance, whose -1 defaults are replaced
        // below.
        NotificationDebouncerSettings notificationDebouncerSettings = this.optionsMonitor.Get(optionsName);

        notificationDebouncerSettings = this.ValidateAndApplyDefaults(optionsName, notificationDebouncerSettings);

        // For example, an unset period of -1 becomes 1000 milliseconds, one second. Only the lower
        // bound is checked here; a period above 30000 milliseconds makes the debouncer constructor
        // throw.
        TimeSpan debouncePeriod = TimeSpan.FromMilliseconds(notificationDebouncerSettings.DebouncePeriodMilliseconds);

        // A null time provider is passed on, and the debouncer then falls back to the system
        // clock.
        return new LibraryNotificationDebouncer<TKey>(debouncePeriod, notificationDebouncerSettings.MaxNotificationCacheSize, this.timeProvider);
    }

    private NotificationDebouncerSettings ValidateAndApplyDefaults(string optionsName, NotificationDebouncerSettings settings)
    {
        if (settings.DebouncePeriodMilliseconds <= 0)
        {
            this.logger.LogWarning(
                "Invalid or missing {DebouncePeriodMillisecondsPropertyName} ({Value}) for '{OptionsName}'. Using default value {DefaultValue}.",
                nameof(NotificationDebouncerSettings.DebouncePeriodMilliseconds),
                settings.DebouncePeriodMilliseconds,
                optionsName,
                this.defaultDebouncePeriodMilliseconds);

            // The with expression builds a copy, so the instance cached by the options monitor
            // keeps its configured values.
            settings = settings with { DebouncePeriodMilliseconds = this.defaultDebouncePeriodMilliseconds };
        }

        if (settings.MaxNotificationCacheSize <= 0)
        {
            this.logger.LogWarning(
                "Invalid or missing {MaxNotificationCacheSizePropertyName} ({Value}) for '{OptionsName}'. Using default value {DefaultValue}.",
                nameof(NotificationDebouncerSettings.MaxNotificationCacheSize),
                settings.MaxNotificationCacheSize,
                optionsName,
                this.defaultMaxNotificationCacheSize);

            settings = settings with { MaxNotificationCacheSize = this.defaultMaxNotificationCacheSize };
        }

        return settings;
    }
}
