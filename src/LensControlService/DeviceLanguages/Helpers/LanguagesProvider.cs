/*
 * Keeps an in-memory, thread-safe cache of language download state keyed by lens product id, and
 * turns failed states into error events on the event bus. Callers ask
 * ShouldDownloadDeviceLanguages whether a fetch is needed, store the result with
 * UpdateDeviceLanguageDownloads, and read it back either by device or by product id plus firmware
 * version. A cached entry is treated as stale whenever its firmware version differs from the one
 * asked for. The bus subscription is taken at construction and released on Dispose.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DeviceLanguages.Helpers;

public interface ILanguagesProvider : IDisposable
{
    DeviceLanguageDownloadState GetDeviceLanguageDownloads(DeviceDetails deviceData);
    DeviceLanguageDownloadState? GetDeviceLanguageDownloadsByLensProductId(string lensProductId, string firmwareVersion);
    void UpdateDeviceLanguageDownloads(string lensProductId, DeviceLanguageDownloadState deviceLanguageDownloadState);
    bool ShouldDownloadDeviceLanguages(string lensProductId, string firmwareVersion);
    void SendError(DeviceLanguageDownloadState state);
    void ClearCacheForDevice(string lensProductId);
}

public sealed class LanguagesProvider(IBus eventBus) : ILanguagesProvider
{
    private bool isDisposed;
    private readonly ConcurrentDictionary<string, DeviceLanguageDownloadState> deviceLanguageDownloads = new();
    private readonly IBus eventBus = eventBus;
    /// <summary>
    /// The subscription is created during construction, so each provider instance holds one
    /// subscription named after the class, and SendError publishes through it.
    /// </summary>
    private readonly ISubscription subscription = eventBus.Subscribe(nameof(LanguagesProvider));

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The isDisposed flag means a repeated Dispose call returns early instead of disposing the
    /// subscription again.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        if (disposing)
        {
            subscription.Dispose();
        }

        isDisposed = true;
    }

    /// <summary>
    /// Unlike GetDeviceLanguageDownloadsByLensProductId, this returns a cached entry whatever its
    /// firmware version; on a miss it builds a TaskNotStartedYet state that is not stored in the
    /// cache.
    /// </summary>
    public DeviceLanguageDownloadState GetDeviceLanguageDownloads(DeviceDetails deviceData)
    {
        if (deviceLanguageDownloads.TryGetValue(deviceData.LensProductId, out var languageData))
        {
            return languageData;
        }

        var deviceLanguageState = CreateDefaultDownloadState(deviceData);
        return deviceLanguageState;
    }

    public void UpdateDeviceLanguageDownloads(string lensProductId,
        DeviceLanguageDownloadState deviceLanguageDownloadState)
    {
        // Last write wins: an existing entry for the product id is replaced outright, not merged.
        deviceLanguageDownloads.AddOrUpdate(lensProductId, deviceLanguageDownloadState,
            (_, _) => deviceLanguageDownloadState);
    }

    public bool ShouldDownloadDeviceLanguages(string lensProductId, string firmwareVersion)
    {
        // True when nothing is cached for the product id or the cached entry was made for a
        // different firmware, e.g. cached 1.2 and asked 1.3 gives true.
        return !deviceLanguageDownloads.TryGetValue(lensProductId, out var value) ||
               value.DeviceDetails.FirmwareVersion != firmwareVersion;
    }

    public void SendError(DeviceLanguageDownloadState state)
    {
        // Success produces no event; every other status, including TaskNotStartedYet, is published
        // as an error.
        if (state.Status == DownloadableLanguagesTaskStatus.Success)
        {
            return;
        }
        
        subscription.Publish(CreateErrorEvent(state));
    }

    public DeviceLanguageDownloadState? GetDeviceLanguageDownloadsByLensProductId(string lensProductId,
        string firmwareVersion)
    {
        deviceLanguageDownloads.TryGetValue(lensProductId, out var languageData);

        // Returns null both on a cache miss and when the cached firmware differs, so callers
        // cannot tell the two cases apart.
        return languageData == null || languageData.DeviceDetails.FirmwareVersion != firmwareVersion
            ? null
            : languageData;
    }

    public void ClearCacheForDevice(string lensProductId)
    {
        // The removed value is discarded; removing an absent key does nothing.
        deviceLanguageDownloads.Remove(lensProductId, out _);
    }

    private static DeviceLanguageDownloadState CreateDefaultDownloadState(DeviceDetails deviceData)
    {
        return new DeviceLanguageDownloadState
        {
            DeviceDetails = deviceData,
            Status = DownloadableLanguagesTaskStatus.TaskNotStartedYet
        };
    }

    private static ErrorOccurred CreateErrorEvent(DeviceLanguageDownloadState state)
    {
        // Maps each non-success status to an error code and message; both firmware lookup statuses
        // share DeviceLanguagesGraphQlFirmwareNotFound, and cancellation is reported as
        // ReadingFromGraphQlTimeout.
        ErrorOccurred errorEvent = state.Status switch
        {
            DownloadableLanguagesTaskStatus.FirmwareNotFoundInGraphQL =>
                CreateError(ErrorCode.DeviceLanguagesGraphQlFirmwareNotFound,
                    "Not Found - Could not get data about current firmware supported languages from the server.",
                    state),
            DownloadableLanguagesTaskStatus.FirmwareInfoDoesNotContainPossibleLanguageIds =>
                CreateError(ErrorCode.DeviceLanguagesGraphQlFirmwareNotFound,
                    "Empty - Firmware info does not contain possible language ids.", state),
            DownloadableLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest =>
                CreateError(ErrorCode.ExceptionThrownDuringGraphQlRequest,
                    "Exception - GraphQl request interrupted due to thrown exception.", state),
            DownloadableLanguagesTaskStatus.TaskCancelled =>
                CreateError(ErrorCode.ReadingFromGraphQlTimeout,
                    "Timeout - could not get firmware language data from the server.", state),
            DownloadableLanguagesTaskStatus.ExceptionThrownDuringReadOfTaskResult => CreateError(ErrorCode.NoErrorCode,
                "Encountered unexpected errors. Exception was thrown while reading possible languages task result.",
                state),
            DownloadableLanguagesTaskStatus.TaskNotStartedYet => CreateError(ErrorCode.NoErrorCode,
                "Task for getting language list not started yet. Probably firmware version was not yet reported by the device.",
                state),
            _ => CreateError(ErrorCode.NoErrorCode, "Unhandled PossibleLanguagesTaskStatus.", state)
        };
        return errorEvent;
    }

    /// <summary>
    /// Appends the firmware version and lens product id to the message, e.g. "... (fv: 1.2 |
    /// lensProductId: L1)".
    /// </summary>
    private static ErrorOccurred CreateError(ErrorCode code, string message, DeviceLanguageDownloadState state)
    {
        return new ErrorOccurred
        {
            Source = ErrorSource.DeviceLanguageService,
            Code = code,
            Message = $"{message} (fv: {state.DeviceDetails.FirmwareVersion} | lensProductId: {state.DeviceDetails.LensProductId})"
        };
    }
}
