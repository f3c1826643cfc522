namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Settings provided to create a debouncer that have been loaded from configuration.
/// </summary>
public record NotificationDebouncerSettings()
{
    /// <summary>
    /// -1 marks a value as unset; the factory replaces it with its default.
    /// </summary>
    public int DebouncePeriodMilliseconds { get; init; } = -1;
    public int MaxNotificationCacheSize { get; init; } = -1;
}
