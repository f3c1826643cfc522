/*
 * Tracks which lens product and firmware combinations need their selectable device languages,
 * fetches the language IDs from the cloud through GraphQL, and publishes them to the device as the
 * possible values of its "Language Selection" setting. Bus events (LoadLanguages,
 * LanguagesReadRequested, DeviceAttached, DeviceUpdated) come in through blocking handlers, which
 * decide via the languages provider whether a download is needed and push a
 * DeviceLanguageDownloadState onto a blocking queue. A single background consumer started in
 * InitializeAsync drains that queue one item at a time. It first queries the exact firmware
 * version, then falls back to prefix matching across all releases, and finally to the device's
 * current language. It stores the result in the provider and publishes it. A concurrent key set
 * keyed by "lensProductId/firmwareVersion" stops duplicate events from queueing the same download
 * twice, and failed downloads are re-queued with exponential backoff.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.DeviceLanguages;

public sealed class DeviceLanguagesBackgroundService : 
    LensControlService.Events.EventHandlingBackgroundService
{
    /// <summary>
    /// Cloud query client, used for both the exact-version lookup and the all-releases lookup.
    /// </summary>
    private readonly IGraphQlQuery         graphQlQuery;
    /// <summary>
    /// Shared store of per-lens download states; it decides whether a download is needed and
    /// receives every result, cancellation and failure.
    /// </summary>
    private readonly ILanguagesProvider    languagesProvider;
    /// <summary>
    /// Guards Dispose so the queue is completed and disposed at most once.
    /// </summary>
    private bool                           isDisposed;

    /// <summary>
    /// Producer/consumer queue between the event handlers and the single consumer loop. With the
    /// default backing store, items are processed first-in first-out.
    /// </summary>
    private readonly BlockingCollection<DeviceLanguageDownloadState> languageDownloads = new();
    /// <summary>
    /// A failing state is retried while its RetryCount is below this value, so a lens/firmware pair
    /// gets at most three attempts: the first try plus retries with RetryCount 1 and 2.
    /// </summary>
    private readonly int maxRetryDownloadLanguageCount          = 2;
    /// <summary>
    /// Base backoff in minutes, doubled per retry: roughly 1 minute before the first retry and 2
    /// minutes before the second, plus jitter.
    /// </summary>
    private readonly double retryDownloadLanguageDelayInMinutes = 1.0;

    /// <summary>
    /// Tracks lens product IDs and firmware versions that have a download currently queued or in-progress.
    /// Prevents duplicate LoadLanguages events from queueing multiple downloads
    /// for the same lens product.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> inFlightLensProductIds 
        = new(StringComparer.Ordinal);


    public DeviceLanguagesBackgroundService(
        ILogger<DeviceLanguagesBackgroundService> logger,
        IBus eventBus,
        IGraphQlQuery graphQlQuery,
        ILanguagesProvider languagesProvider,
        TimeSpan? taskCompletionTimeout = null): base(logger, "DeviceLanguagesBackgroundService", eventBus, taskCompletionTimeout)
    {
        this.logger                 = logger;
        this.graphQlQuery           = graphQlQuery;
        this.languagesProvider      = languagesProvider;

        // Handlers are registered in the constructor so events published before InitializeAsync
        // runs are still routed here; they can queue work before the consumer starts.
        RegisterEventHandlers();
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Starts the only consumer of languageDownloads on the thread pool and adds it to
        // tasksTracker so the base class can wait for it on shutdown.
        tasksTracker.Add(Task.Run(() => DownloadDeviceLanguagesAsync(gracefulShutdownToken)));
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        // CompleteAdding makes GetConsumingEnumerable end once the queue is empty. Any later Add
        // throws InvalidOperationException, which SafeAddToQueue catches.
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                // Signal the background consumer to stop
                languageDownloads.CompleteAdding();
                languageDownloads.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    // --- Event Subscription ------------------------------------------------

    private void RegisterEventHandlers()
    {
        // Both LoadLanguages and LanguagesReadRequested bind to overloads named
        // HandleLanguagesRequested; the delegate type picks the overload.
        subscription.RegisterBlocking<Events.Events.DeviceLanguages.LoadLanguages>(HandleLanguagesRequested);
        subscription.RegisterBlocking<LanguagesReadRequested>(HandleLanguagesRequested);
        subscription.RegisterBlocking<Events.DeviceAttached>(HandleDeviceAttached);
        subscription.RegisterBlocking<Events.DeviceUpdated>(HandleDeviceUpdated);
    }

    // --- Event Handlers ----------------------------------------------------

    private void HandleDeviceAttached(Events.DeviceAttached attached)
    {
        string lensProductId = attached.Properties.LensProductId;
        string firmwareVersion = attached.Properties.FirmwareVersion;

        // Read before the ShouldDownload check so that, when no download is needed, the stored
        // options can be re-published to the newly attached device.
        DeviceLanguageDownloadState? existingState = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(lensProductId, firmwareVersion);

        // No download needed: the attached device still receives the stored language list, if one
        // exists, and no device value is requested.
        if (!languagesProvider.ShouldDownloadDeviceLanguages(lensProductId, firmwareVersion))
        {
            logger.LogDebug("[{DeviceId}] Device languages download not required for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}", 
                attached.Properties.DeviceId, lensProductId, firmwareVersion);

            if (existingState != null)
            {
                subscription.Publish(new Events.DeviceSettingPossibleValuesUpdateRequested
                {
                    DeviceId            = attached.Properties.DeviceId,
                    PossibleValues      = GetLanguageSelectionOptions(existingState).ToList(),
                    SettingName         = "Language Selection"
                });
            }

            return;
        }

        // Asks the device for its current language value before starting the download path for
        // this lens and firmware.
        subscription.Publish(new Events.DeviceSettingValueRequested
        {
            DeviceId = attached.Properties.DeviceId,
            SettingName = "Language Selection"
        });

        // Goes through the same queueing logic as a LoadLanguages event, but calls it directly
        // instead of publishing on the bus. CurrentValue is left at its default.
        PublishLoadLanguagesFromDeviceData(attached.Properties);
    }

    private void HandleDeviceUpdated(Events.DeviceUpdated updated)
    {
        // Unlike attach, an update publishes nothing when no download is required; it only starts
        // the download path when the provider says the new firmware needs languages.
        string lensProductId    = updated.Properties.LensProductId;
        string firmwareVersion  = updated.Properties.FirmwareVersion;

        if (!languagesProvider.ShouldDownloadDeviceLanguages(lensProductId, firmwareVersion))
        {
            return;
        }

        // New firmware — always attempt a download.
        logger.LogDebug("[{DeviceId}] Device updated — publishing LoadLanguages directly for LensProductId: {LensProductId}", 
            updated.Properties.DeviceId, lensProductId);
        PublishLoadLanguagesFromDeviceData(updated.Properties);
    }

    private void PublishLoadLanguagesFromDeviceData(DeviceData deviceData)
    {
        // Calls the LoadLanguages overload directly, so queueing and the duplicate check happen
        // synchronously on the caller's thread.
        HandleLanguagesRequested(
            new Events.Events.DeviceLanguages.LoadLanguages
            {
                LensProductId = deviceData.LensProductId,
                FirmwareVersion = deviceData.FirmwareVersion,
                DeviceId = deviceData.DeviceId,
                PrimaryConnectionBusDeviceId = deviceData.PrimaryConnectionBusDeviceId,
                IsLanguageChangeForbidden = deviceData.IsLanguageChangeForbidden
            });
    }

    private void HandleLanguagesRequested(LanguagesReadRequested? requested)
    {
        // A null request is ignored.
        if (requested is null)
        {
            return;
        }

        DeviceLanguageDownloadState? languages = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(requested.LensProductId, requested.FirmwareVersion);

        // No stored state for this lens/firmware: queue a download. The boolean result is ignored,
        // so a declined or duplicate queue attempt publishes nothing here.
        if (languages is null)
        {
            QueueLanguageDownload(new Events.Events.DeviceLanguages.LoadLanguages
            {
                LensProductId              = requested.LensProductId,
                FirmwareVersion            = requested.FirmwareVersion,
                DeviceId                   = requested.DeviceId,
                PrimaryConnectionBusDeviceId = requested.PrimaryConnectionBusDeviceId,
                IsLanguageChangeForbidden  = requested.IsLanguageChangeForbidden,
                CurrentValue               = requested.CurrentValue
            });
            return;
        }

        // Only a state with Success status is published as options. Any other stored status,
        // including the fallback state with FirmwareInfoDoesNotContainPossibleLanguageIds, is
        // reported through SendError instead.
        if (languages.Status == Helpers.DownloadableLanguagesTaskStatus.Success)
        {
            PublishLanguageOptionsForDevice(requested.DeviceId, languages);
            return;
        }

        languagesProvider.SendError(languages);
    }

    private void HandleLanguagesRequested(Events.Events.DeviceLanguages.LoadLanguages? languages)
    {
        // QueueLanguageDownload returns false when no download is needed, the firmware version is
        // empty, or the key is already in flight. In those cases the stored options, if any, are
        // published instead.
        if (!QueueLanguageDownload(languages))
        {
            PublishExistingLanguagesIfAvailable(languages);
        }
    }

    private void PublishExistingLanguagesIfAvailable(Events.Events.DeviceLanguages.LoadLanguages languages)
    {
        // While a download for this key is queued or running, nothing is published here. The
        // consumer publishes the result to the DeviceId recorded in the queued state once it
        // finishes.
        if (inFlightLensProductIds.ContainsKey(GetDownloadKey(languages.LensProductId, languages.FirmwareVersion)))
        {
            return;
        }

        DeviceLanguageDownloadState? existingState = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(languages.LensProductId, languages.FirmwareVersion);
        if (existingState != null)
        {
            PublishLanguageOptionsForDevice(languages.DeviceId, existingState);
        }
    }

    /// <summary>
    /// Composite key for the in-flight set, for example "LP1" with firmware "2.3.1" gives
    /// "LP1/2.3.1". Different firmware versions of the same lens can therefore download at the same
    /// time.
    /// </summary>
    private static string GetDownloadKey(string lensProductId, string firmwareVersion)
        => $"{lensProductId}/{firmwareVersion}";

    // --- Background Download Logic -----------------------------------------

    private async Task DownloadDeviceLanguagesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Blocks until an item arrives, adding is completed, or the token is cancelled.
            // Cancellation throws OperationCanceledException, which the first catch suppresses.
            foreach (DeviceLanguageDownloadState download in languageDownloads.GetConsumingEnumerable(cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Items are awaited one at a time, so only one cloud download runs at any moment.
                await ProcessLanguageDownload(download, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown — suppress.
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; no new consumer is started, so later
            // queued items stay unprocessed.
            logger.LogError(ex, "Unhandled exception in language download consumer loop.");
        }
    }

    private async Task ProcessLanguageDownload(DeviceLanguageDownloadState download, CancellationToken cancellationToken)
    {
        try
        {
            // Returns the state unchanged if it already carries language IDs. Otherwise it queries
            // the cloud and returns a copy with either Success and the IDs, or
            // FirmwareInfoDoesNotContainPossibleLanguageIds.
            DeviceLanguageDownloadState stateToProcess = await GetDeviceLanguageToDownloadAsync(download);

            // No cloud IDs: the device's current language becomes the only option, and the state
            // keeps its non-Success status.
            if (!HasLanguageIds(stateToProcess))
            {
                ApplyFallbackLanguageAndPublish(stateToProcess);
                return;
            }

            // Stores the state under the lens product ID before publishing, so later read requests
            // are answered from the provider.
            languagesProvider.UpdateDeviceLanguageDownloads(stateToProcess.DeviceDetails.LensProductId, stateToProcess);
            LogLanguageDownload(stateToProcess);
            PublishDeviceSettingUpdate(stateToProcess);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is recorded as TaskCancelled and is not retried.
            HandleDownloadCancellation(download, ex);
        }
        catch (Exception ex)
        {
            // Exceptions that escape the lookup, such as a failed exact-version query, are
            // recorded and may be retried.
            HandleDownloadFailure(download, ex);
        }
        finally
        {
            // Remove from in-flight set so a new download can be queued if needed
            // (e.g. firmware updated to a new version, or error retry).
            inFlightLensProductIds.TryRemove(GetDownloadKey(download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion), out _);
        }
    }

    private void ApplyFallbackLanguageAndPublish(DeviceLanguageDownloadState download)
    {
        // Wraps CurrentValue in a one-element list. If CurrentValue is LanguageCode.Unknown, the
        // list holds Unknown, which GetLanguageSelectionOptions filters out, so an empty option
        // list is published.
        DeviceLanguageDownloadState stateToProcess = download with { LanguageIds = new List<LanguageCode> { download.CurrentValue } };

        languagesProvider.UpdateDeviceLanguageDownloads(stateToProcess.DeviceDetails.LensProductId, stateToProcess);
        LogLanguageDownload(stateToProcess);
        PublishDeviceSettingUpdate(stateToProcess);
    }

    private async Task<DeviceLanguageDownloadState> GetDeviceLanguageToDownloadAsync(DeviceLanguageDownloadState state)
    {
        // States re-queued from an earlier attempt may already carry IDs; those skip the cloud
        // query.
        if (HasLanguageIds(state))
        {
            return state;
        }

        IEnumerable<LanguageCode>? newLanguageIds = await GetLanguageIdFromCloudAsync(state);

        // Both a null result and an empty sequence count as nothing found.
        if (newLanguageIds is null || !newLanguageIds.Any())
        {
            LogNoLanguageIdsFound(state);
            return state with { Status = DownloadableLanguagesTaskStatus.FirmwareInfoDoesNotContainPossibleLanguageIds };
        }

        // The found IDs and Success status are set together on a copy; the input record is left
        // unchanged.
        return state with { LanguageIds = newLanguageIds, Status = DownloadableLanguagesTaskStatus.Success };
    }

    private async Task<IEnumerable<LanguageCode>?> GetLanguageIdFromCloudAsync(DeviceLanguageDownloadState state)
    {
        // Step 1: try the exact firmware version.
        FirmwareResponse? metadataRulesResponse =
            await graphQlQuery.GetMetadataRulesJsonDocumentForFirmwareVersionAsync(
                state.DeviceDetails.LensProductId,
                state.DeviceDetails.FirmwareVersion,
                gracefulShutdownToken);

        // Reads the first release edge of the exact-version response. An empty list means either
        // no matching release or a release without language components.
        List<LanguageCode> languageIds = ExtractLanguageComponents(metadataRulesResponse);
        if (languageIds.Count > 0)
        {
            return languageIds;
        }

        // Step 2: fall back to fetching all firmware versions and prefix-matching
        // when the device version isn't in the cloud but an older one can provide language IDs.
        return await GetLanguageIdByFirmwarePrefixAsync(state);
    }

    /// <summary>
    /// Unlike the exact-version query, failures here are logged and turned into an empty result, so
    /// they never trigger a retry.
    /// </summary>
    private async Task<IEnumerable<LanguageCode>?> GetLanguageIdByFirmwarePrefixAsync(DeviceLanguageDownloadState state)
    {
        string firmwareVersion = state.DeviceDetails.FirmwareVersion;

        // Versions that VersionsHelper rejects skip the all-releases query entirely and return no
        // IDs.
        if (!VersionsHelper.IsCloudCompatibleVersion(firmwareVersion))
        {
            return Array.Empty<LanguageCode>();
        }

        FirmwareResponse? allFirmware;
        try
        {
            allFirmware = await graphQlQuery.GetAllFirmwareVersionsAsync(
                state.DeviceDetails.LensProductId,
                gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "[{DeviceId}] Failed to retrieve all firmware versions for LensProductId: {LensProductId}",
                state.DeviceDetails.DeviceId, state.DeviceDetails.LensProductId);
            return Array.Empty<LanguageCode>();
        }

        // A null allFirmware is handled inside, giving an empty result.
        return FindLanguagesByVersionPrefixes(state, allFirmware, firmwareVersion);
    }

    /// <summary>
    /// Progressively strips the last version component from the firmware version and
    /// returns the language IDs from the first release whose version string starts
    /// with that prefix.  Returns <see cref="Array.Empty{T}"/> when no match is found
    /// (or when <paramref name="allFirmware"/> is <c>null</c>).
    /// </summary>
    private IEnumerable<LanguageCode> FindLanguagesByVersionPrefixes(
        DeviceLanguageDownloadState state,
        FirmwareResponse? allFirmware,
        string firmwareVersion)
    {
        // A missing link anywhere in the response chain ends the search with no IDs.
        List<Edge>? edges = allFirmware?.HardwareProduct?.SoftwareReleases?.Edges;
        if (edges is null)
        {
            return Array.Empty<LanguageCode>();
        }

        // currentPrefix shrinks by one dot-separated component per loop. For "2.3.1" the prefixes
        // tried are "2.3." and then "2.".
        string currentPrefix = firmwareVersion;
        var triedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            int lastDotIndex = currentPrefix.LastIndexOf('.');
            // The trailing "." stops "2." from matching "20.1". A version without dots, such as
            // "5", gives the single prefix "5.".
            string prefix = lastDotIndex >= 0 ? currentPrefix[..lastDotIndex] + "." : currentPrefix + ".";

            // Skips a prefix already tried. This only happens on the final pass, when no dot is
            // left and the prefix rebuilt from the last component repeats the previous one.
            if (triedPrefixes.Add(prefix))
            {
                // Takes the first release, in the order the response lists them, whose version
                // starts with the prefix; matching ignores case.
                Edge? edge = edges.FirstOrDefault(e =>
                    e.Node?.Version?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true);

                if (edge is not null)
                {
                    logger.LogInformation(
                        "[{DeviceId}] Matched firmware version \"{MatchedVersion}\" by prefix \"{Prefix}\" for LensProductId: {LensProductId}",
                        state.DeviceDetails.DeviceId,
                        edge.Node!.Version,
                        prefix,
                        state.DeviceDetails.LensProductId);

                    // Reads components from the matched release rather than the first edge of the
                    // response.
                    return ExtractLanguageComponents(allFirmware!, edge);
                }

                logger.LogDebug(
                    "[{DeviceId}] No firmware version starting with \"{Prefix}\" found for LensProductId: {LensProductId}",
                    state.DeviceDetails.DeviceId, prefix, state.DeviceDetails.LensProductId);
            }

            // Stops once the last component has been tried; otherwise the last component is
            // dropped and the loop continues with the shorter prefix.
            if (lastDotIndex < 0)
            {
                break;
            }
            currentPrefix = currentPrefix[..lastDotIndex];
        }

        return Array.Empty<LanguageCode>();
    }

    /// <summary>
    /// Extracts language ID components from a firmware metadata response.
    /// If <paramref name="specificEdge"/> is supplied the component list is read from
    /// that release; otherwise the first edge in the list is used.
    /// </summary>
    private static List<LanguageCode> ExtractLanguageComponents(FirmwareResponse? response, Edge? specificEdge = null)
    {
        // An explicit edge wins; otherwise the first release in the response is used.
        Edge? edge = specificEdge ?? response?.HardwareProduct?.SoftwareReleases?.Edges?.FirstOrDefault();

        List<Component>? components = edge?.Node?.ProductBuild?.Rules?.Document?.Components;

        if (components is null || components.Count == 0)
        {
            return new List<LanguageCode>();
        }

        // Drops Unknown IDs and duplicates, keeping first-seen order. For components [En, Unknown,
        // En, De] the result is [En, De].
        return components
            .Select(c => c.LanguageId)
            .Where(id => id != LanguageCode.Unknown)
            .Distinct()
            .ToList();
    }

    private void TrySchedulingForRetry(DeviceLanguageDownloadState download)
    {
        // RetryCount counts retries already made: with the limit 2, the state with RetryCount 2 is
        // the last one tried.
        if (download.RetryCount >= maxRetryDownloadLanguageCount)
        {
            logger.LogWarning(
                "[{DeviceId}] Max retry count reached for device language download for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
                download.DeviceDetails.DeviceId, download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion);
            return;
        }

        // The retry copy keeps the failed state's other data, including the TaskCancelled or error
        // status fields that are not reset here.
        DeviceLanguageDownloadState retryDownload = download with { RetryCount = download.RetryCount + 1 };

        tasksTracker.Run(async () =>
        {
            // Uses the pre-increment count: RetryCount 0 gives 1 × 2^0 = 1 minute, RetryCount 1
            // gives 2 minutes. Then 250–749 ms of jitter is added.
            double baseDelay = retryDownloadLanguageDelayInMinutes * Math.Pow(2, download.RetryCount);
            int jitter       = Random.Shared.Next(250, 750);
            TimeSpan delay   = TimeSpan.FromMinutes(baseDelay) + TimeSpan.FromMilliseconds(jitter);

            try
            {
                // Waiting on the shutdown token lets shutdown cut the delay short; the
                // cancellation is suppressed and nothing is queued.
                await Task.Delay(delay, gracefulShutdownToken);
                SafeAddToQueue(retryDownload);
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown — suppress.
            }
        });
    }

    private bool QueueLanguageDownload(Events.Events.DeviceLanguages.LoadLanguages? downloadLanguages)
    {
        // Without a firmware version no download key or cloud query can be formed, so the request
        // is declined.
        if (string.IsNullOrEmpty(downloadLanguages.FirmwareVersion))
        {
            logger.LogDebug("[{DeviceId}] Firmware version is null for LensProductId {LensProductId}, cannot download languages.",
                downloadLanguages.DeviceId, downloadLanguages.LensProductId);
            return false;
        }

        bool shouldDownload = languagesProvider.ShouldDownloadDeviceLanguages(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion);
        // Read here only for the override below, which needs to know whether any stored state
        // exists.
        DeviceLanguageDownloadState? existingState = languagesProvider.GetDeviceLanguageDownloadsByLensProductId(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion);

        // If the cloud state is missing but the device reports a valid language,
        // force a re-download to fetch valid cloud language options.
        if (!shouldDownload && existingState is null && downloadLanguages.CurrentValue != LanguageCode.Unknown)
        {
            shouldDownload = true;
        }

        // Returns false so the caller can fall back to publishing stored options.
        if (!shouldDownload)
        {
            return false;
        }

        // Guard against duplicate LoadLanguages events all triggering queuing
        // for the same lens product. Only the first one is allowed through.
        if (!inFlightLensProductIds.TryAdd(GetDownloadKey(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion), 0))
        {
            logger.LogDebug("[{DeviceId}] Download already in-flight for LensProductId {LensProductId}",
                downloadLanguages.DeviceId, downloadLanguages.LensProductId);
            // A second request for the same lens/firmware while the first is queued or running is
            // declined here.
            return false;
        }

        // The key is already claimed at this point, so every failure path below must remove it
        // again, or the pair could never be queued again.
        try
        {
            var download = new DeviceLanguageDownloadState
            {
                CurrentValue = downloadLanguages.CurrentValue,
                DeviceDetails = new DeviceDetails
                {
                    LensProductId              = downloadLanguages.LensProductId,
                    FirmwareVersion            = downloadLanguages.FirmwareVersion,
                    DeviceId                   = downloadLanguages.DeviceId,
                    PrimaryConnectionBusDeviceId = downloadLanguages.PrimaryConnectionBusDeviceId,
                    IsLanguageChangeForbidden  = downloadLanguages.IsLanguageChangeForbidden
                }
            };

            // SafeAddToQueue handles its own cancellation and completed-queue cases by releasing
            // the key, yet this method still returns true in those cases.
            SafeAddToQueue(download);

            logger.LogDebug("[{DeviceId}] Queued device languages for LensProductId {LensProductId} and Firmware Version {FirmwareVersion}",
                downloadLanguages.DeviceId, downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion);

            return true;
        }
        catch (Exception ex)
        {
            // Safety net — clean up the hint so the next event can retry
            inFlightLensProductIds.TryRemove(GetDownloadKey(downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion), out _);
            logger.LogError(ex,
                "[{DeviceId}] Failed to queue device languages for LensProductId {LensProductId} and Firmware Version {FirmwareVersion}",
                downloadLanguages.DeviceId, downloadLanguages.LensProductId, downloadLanguages.FirmwareVersion);
            return false;
        }
    }

    private void SafeAddToQueue(DeviceLanguageDownloadState download)
    {
        // After Dispose has called CompleteAdding, the item is dropped without releasing its
        // in-flight key.
        if (languageDownloads.IsAddingCompleted)
        {
            return;
        }

        try
        {
            // Add can block only for a bounded queue; here it mostly fails fast when adding is
            // completed or the shutdown token is cancelled.
            languageDownloads.Add(download, gracefulShutdownToken);
        }
        catch (OperationCanceledException)
        {
            // Shutdown during Add: release the key so the pair is not left marked as in flight.
            inFlightLensProductIds.TryRemove(GetDownloadKey(download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion), out _);
        }
        catch (InvalidOperationException)
        {
            // Adding was completed between the check above and the Add call; the key is released
            // in the same way.
            inFlightLensProductIds.TryRemove(GetDownloadKey(download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion), out _);
        }
    }

    // --- Language Setting Applicator ---------------------------------------

    private void PublishDeviceSettingUpdate(DeviceLanguageDownloadState currentLanguages)
    {
        // Publishes to the DeviceId stored in the download state, which is the device whose event
        // queued the download.
        PublishLanguageOptionsForDevice(currentLanguages.DeviceDetails.DeviceId, currentLanguages);
    }

    private void PublishLanguageOptionsForDevice(string deviceId, DeviceLanguageDownloadState state)
    {
        // Builds the option list twice, once for the log and once for the event; both come from
        // the same state.
        logger.LogDebug(
            "[{DeviceId}] Publishing available languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}, Possible Languages: {PossibleLanguages}",
            deviceId,
            state.DeviceDetails.LensProductId,
            state.DeviceDetails.FirmwareVersion,
            string.Join(", ", GetLanguageSelectionOptions(state)));

        // PossibleValues replaces the device's "Language Selection" choices with this list, which
        // may be empty.
        subscription.Publish(new Events.DeviceSettingPossibleValuesUpdateRequested
        {
            DeviceId            = deviceId,
            SettingName         = "Language Selection",
            PossibleValues = GetLanguageSelectionOptions(state).ToList()
        });
    }

    // --- Logging Helpers ---------------------------------------------------

    private static bool HasLanguageIds(DeviceLanguageDownloadState state)
        => state.LanguageIds is not null && state.LanguageIds.Any();

    /// <summary>
    /// Returns the language IDs for a device: from the cloud if available, otherwise
    /// falls back to a single-element list containing the device's current value.
    /// </summary>
    private static List<string> GetLanguageSelectionOptions(DeviceLanguageDownloadState downloadState)
    {
        // When IDs are present, Unknown entries are dropped and the rest are converted with
        // ToLanguageString.
        if (HasLanguageIds(downloadState))
        {
            return downloadState.LanguageIds!
                .Where(id => id != LanguageCode.Unknown)
                .Select(id => id.ToLanguageString())
                .ToList();
        }

        // Fallback: one option from CurrentValue.ToString(), or none if it is Unknown. This uses
        // ToString, not ToLanguageString like the branch above, so the two branches can format the
        // same code differently.
        return downloadState.CurrentValue == LanguageCode.Unknown
            ? new List<string>()
            : [downloadState.CurrentValue.ToString()];
    }

    private void LogLanguageDownload(DeviceLanguageDownloadState download)
    {
        string languageIdsString = HasLanguageIds(download) ? string.Join(", ", download.LanguageIds!) : "<none>";

        logger.LogDebug(
            "[{DeviceId}] Downloading languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}, Language IDs: {LanguageIds}",
            download.DeviceDetails.DeviceId,
            download.DeviceDetails.LensProductId,
            download.DeviceDetails.FirmwareVersion,
            languageIdsString);
    }

    private void LogNoLanguageIdsFound(DeviceLanguageDownloadState state)
    {
        logger.LogWarning(
            "[{DeviceId}] No language IDs found for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            state.DeviceDetails.DeviceId, state.DeviceDetails.LensProductId, state.DeviceDetails.FirmwareVersion);
    }

    private void HandleDownloadCancellation(DeviceLanguageDownloadState download, OperationCanceledException ex)
    {
        // Only the status changes; the state's other fields are stored as they were when it was
        // dequeued.
        languagesProvider.UpdateDeviceLanguageDownloads(
            download.DeviceDetails.LensProductId,
            download with { Status = DownloadableLanguagesTaskStatus.TaskCancelled });

        logger.LogDebug(ex,
            "[{DeviceId}] Download operation was cancelled for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            download.DeviceDetails.DeviceId, download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion);
    }

    private void HandleDownloadFailure(DeviceLanguageDownloadState download, Exception ex)
    {
        // Every exception that escapes ProcessLanguageDownload's main body is recorded with this
        // status, whether or not it came from a GraphQL call.
        languagesProvider.UpdateDeviceLanguageDownloads(
            download.DeviceDetails.LensProductId,
            download with { Status = DownloadableLanguagesTaskStatus.ExceptionThrownDuringGraphQlRequest });

        logger.LogError(ex,
            "[{DeviceId}] Failed to download languages for LensProductId: {LensProductId}, Firmware Version: {FirmwareVersion}",
            download.DeviceDetails.DeviceId, download.DeviceDetails.LensProductId, download.DeviceDetails.FirmwareVersion);

        // Retrying happens only after the failure is stored, so readers of the provider see the
        // error status while the retry waits.
        TrySchedulingForRetry(download);
    }
}
