/*
 * Holds the immutable state of one device's downloadable languages lookup: the device it concerns,
 * the task status, the current language and the list of available languages. Changes are made
 * through "with" copies. LanguageIds stays null until a list is known, and RetryCount starts at
 * zero.
 */
using LensControlService.Utilities.Device;

namespace LensControlService.DeviceLanguages.Helpers;

/// <summary>The device a language list is looked up for.</summary>
public record DeviceDetails
{
    public string LensProductId { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;
    public bool IsLanguageChangeForbidden { get; init; }
}

/// <summary>The state of one device's downloadable languages lookup.</summary>
public record DeviceLanguageDownloadState
{
    public DeviceDetails DeviceDetails { get; init; } = new();
    public DownloadableLanguagesTaskStatus Status { get; init; } = DownloadableLanguagesTaskStatus.TaskNotStartedYet;
    public LanguageCode CurrentValue { get; init; }
    public IEnumerable<LanguageCode>? LanguageIds { get; init; }
    public int RetryCount { get; init; }
}
