/*
 * Runs one software update at a time for a component. It resolves download info (the newest
 * version when the version is blank, otherwise the named one), downloads the installer through an
 * event-driven downloader, then runs it, publishing status records to an event-bus subscription at
 * each step. A flag guarded by updateLock serializes updates, and a caller that finds it set waits
 * with exponential backoff before trying again. Failures are counted per "component:version" key.
 * Once a key reaches three failures, requests for it are refused, and a success clears its count.
 * The status and cancellationSource fields hold per-update state: PrepareForDownload replaces them
 * and ReleaseUpdateLock clears the token source.
 */
using System.Collections.Concurrent;
using LensControlService.DfuExecution.SoftwareUpdate.LensDesktop;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.SoftwareUpdate;

public class SoftwareUpdateHandler : ISoftwareUpdateHandler
{
    /// <summary>
    /// Guards updateInProgress. ReleaseUpdateLock also clears cancellationSource under it.
    /// </summary>
    private readonly object updateLock = new();
    private readonly ISubscription subscription;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IStaticProcess staticProcess;
    private readonly ILogger logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly ILensDesktopInstaller lensDesktopInstaller;
    /// <summary>
    /// Maps GetUpdateKey strings to failure counts. An entry is removed only by ResetFailedAttempts
    /// after a successful update.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> failedUpdateAttempts = new();
    /// <summary>
    /// The third recorded failure for a key makes HasExceededMaxFailedAttempts return true for it.
    /// </summary>
    private readonly int maxFailedAttempts = 3;
    private readonly string dfuProgramDataPath;

    /// <summary>
    /// Set only by whichever caller wins the check inside the lock, and cleared only in
    /// ReleaseUpdateLock.
    /// </summary>
    private bool updateInProgress;
    /// <summary>
    /// Created per update in PrepareForDownload and set to null on release. The later `!` uses
    /// depend on PrepareForDownload having run first in the same update.
    /// </summary>
    private CancellationTokenSource? cancellationSource;
    /// <summary>
    /// The last published status. Each publish derives a new record with `with`, so Component and
    /// earlier progress values carry forward.
    /// </summary>
    private SoftwareUpdateExecutionStatusChanged status = new();

    public SoftwareUpdateHandler(
        ILogger<SoftwareUpdateHandler> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IBus eventBus,
        IFirmwareVersionGetter firmwareVersionGetter,
        IStaticProcess staticProcess,
        ILensDesktopInstaller lensDesktopInstaller,
        IWebFileDownloader webFileDownloader)
    {
        this.lensDesktopInstaller = lensDesktopInstaller;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.staticProcess = staticProcess;
        this.logger = logger;
        this.webFileDownloader = webFileDownloader;
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        // The Identifier.New(8) suffix makes the subscription name differ per instance.
        subscription = eventBus.Subscribe($"SoftwareUpdateHandler-{Identifier.New(8)}");

        logger.LogDebug("SoftwareUpdateHandler initialized with DFU path: {DfuPath}", dfuProgramDataPath);
    }

    /// <summary>
    /// Checks the failure limit, then tries to claim the in-progress flag. The winner runs the
    /// update and releases the flag in finally, while a loser hands off to WaitAndRetryUpdateAsync.
    /// A blank version means "newest" and yields a key such as "Foo:".
    /// </summary>
    public async Task ExecuteSoftwareUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken = default)
    {
        var updateKey = GetUpdateKey(component, version);

        logger.LogInformation("Software update requested for component {Component} to version {Version}", component, version);

        // Check if this update has failed too many times before attempting
        if (HasExceededMaxFailedAttempts(updateKey))
        {
            logger.LogWarning("Update for {Component} to version {Version} has been disabled after {MaxAttempts} failed attempts",
                component, version, maxFailedAttempts);

            // Refused requests publish an Error status and return without touching the lock or the
            // failure count.
            PublishErrorStatus(SoftwareUpdateErrorReason.MaxFailedAttemptsExceeded);
            return;
        }

        var lockAcquired = false;

        // The check and the set happen inside one lock, so two concurrent callers cannot both see
        // false. The awaited work stays outside because C# forbids await inside a lock block.
        lock (updateLock)
        {
            if (!updateInProgress)
            {
                updateInProgress = true;
                lockAcquired = true;
                logger.LogDebug("Acquired update lock for {Component} version {Version}", component, version);
            }
            else
            {
                logger.LogInformation("Software update for {Component} to version {Version} is queued - another update is already in progress",
                    component, version);
            }
        }

        if (!lockAcquired)
        {
            await WaitAndRetryUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken);
            return;
        }

        try
        {
            await ExecuteUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken, updateKey);
        }
        finally
        {
            // Releasing in finally clears the flag even when the update throws. Without it, every
            // later request would spend its whole retry budget waiting.
            ReleaseUpdateLock();
        }
    }

    private async Task WaitAndRetryUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken)
    {
        var updateKey = GetUpdateKey(component, version);
        // Checked again because the update already running may have recorded failures for this
        // same key since the caller's check.
        if (HasExceededMaxFailedAttempts(updateKey))
        {
            LogAndReportMaxAttemptsExceeded(component, version);
            return;
        }

        // False means the wait was cancelled or the retries ran out. Either way this returns
        // without publishing any status.
        if (!await TryAcquireUpdateLockWithRetryAsync(component, version, gracefulShutdownToken))
        {
            return;
        }

        try
        {
            logger.LogInformation("Previous update completed, now executing update for {Component} to version {Version}", component, version);
            await ExecuteUpdateAsync(component, version, timeoutInMinutesForDownload, gracefulShutdownToken, updateKey);
        }
        finally
        {
            ReleaseUpdateLock();
        }
    }

    /// <summary>
    /// Waits before every attempt, never checking the flag first. Delays double from 30 s and are
    /// capped at 900 s: 30, 60, 120, 240, 480, then 900 five times, which is 5430 s (about 90
    /// minutes) across the 10 tries.
    /// </summary>
    private async Task<bool> TryAcquireUpdateLockWithRetryAsync(string component, string version, CancellationToken cancellationToken)
    {
        var retryCount = 0;
        var maxRetries = 10; // Maximum number of retries

        // Use exponential backoff for retries
        var baseDelaySeconds = 30;

        while (!cancellationToken.IsCancellationRequested && retryCount < maxRetries)
        {
            try
            {
                // Calculate delay with exponential backoff (capped at 15 minutes)
                var delaySeconds = Math.Min((int)Math.Pow(2, retryCount) * baseDelaySeconds, 900);
                logger.LogDebug("Waiting {Seconds} seconds before retry #{RetryCount} for update to {Component} version {Version}",
                    delaySeconds, retryCount + 1, component, version);

                // Task.Delay throws TaskCanceledException when the token is cancelled, which the
                // catch below turns into false.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                // Incremented before the flag check, so the first successful check logs retry #1.
                retryCount++;
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Waiting for update to complete was canceled for {Component} to version {Version}",
                    component, version);
                return false;
            }

            lock (updateLock)
            {
                if (!updateInProgress)
                {
                    updateInProgress = true;
                    logger.LogDebug("Acquired update lock on retry #{RetryCount} for {Component} version {Version}",
                        retryCount, component, version);
                    return true;
                }
            }
        }

        // The warning is logged only when the tries are exhausted without cancellation. Either way
        // false is returned.
        if (retryCount >= maxRetries && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("Maximum retry attempts ({MaxRetries}) reached for {Component} to version {Version}",
                maxRetries, component, version);
        }

        return false;
    }

    private async Task ExecuteUpdateAsync(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken, string updateKey)
    {
        // Must come first, because it creates cancellationSource. The timeout starts here and the
        // same token is later used for installation, so one budget covers both download and
        // install.
        PrepareForDownload(component, version, timeoutInMinutesForDownload, gracefulShutdownToken);

        var firmwareInfo = await GetFirmwareInfo(component, version);
        // Null comes both from a lookup that found nothing and from an exception swallowed in
        // GetFirmwareInfo.
        if (firmwareInfo == null)
        {
            logger.LogError("Error getting download url for {Version} version of {Component} service.", version, component);
            PublishErrorStatus(SoftwareUpdateErrorReason.CouldNotGetDownloadUrl);
            RecordFailedAttempt(updateKey);
            return;
        }

        logger.LogInformation("Successfully got download url: {FirmwareInfoUrl} for {Component} version {Version}",
            firmwareInfo.Url, component, version);

        if (await TryDownloadAndInstallAsync(firmwareInfo, cancellationSource!.Token, updateKey))
        {
            logger.LogInformation("Update completed successfully for {Component} to version {Version}", component, version);
            // A success removes the key's count entirely, so earlier failures no longer count
            // toward the limit.
            ResetFailedAttempts(updateKey);
        }
        else if (logger.IsEnabled(LogLevel.Warning))
        {
            // Error status and failure counting happen in the deeper handlers. This branch only
            // logs.
            logger.LogWarning("Update failed for {Component} to version {Version}", component, version);
        }
    }

    private void ReleaseUpdateLock()
    {
        lock (updateLock)
        {
            logger.LogDebug("Releasing update lock");
            // Cleared together with the flag under the lock, so the next winner starts with no
            // token source until its own PrepareForDownload.
            cancellationSource = null;
            updateInProgress = false;
        }
    }

    private void LogAndReportMaxAttemptsExceeded(string component, string version)
    {
        logger.LogWarning("Update for {Component} to version {Version} has been disabled after {MaxAttempts} failed attempts",
            component, version, maxFailedAttempts);
        PublishErrorStatus(SoftwareUpdateErrorReason.MaxFailedAttemptsExceeded);
    }

    /// <summary>
    /// An exception escaping the download path is logged and counted as a failure, and false is
    /// returned.
    /// </summary>
    private async Task<bool> TryDownloadAndInstallAsync(SteppedFirmwareInfo firmwareInfo, CancellationToken cancellationToken, string updateKey)
    {
        logger.LogDebug("Beginning download and install for {FirmwareInfo}", firmwareInfo.Version);

        try
        {
            var downloadResult = await DownloadInstallerAsync(firmwareInfo.Url, cancellationToken, updateKey);
            return downloadResult;
        }

        catch (Exception e)
        {
            logger.LogError(e, "Exception occurred during download and install for update {UpdateKey}", updateKey);
            RecordFailedAttempt(updateKey);
            return false;
        }
    }

    /// <summary>
    /// Returns null rather than throwing. A blank version asks for the newest stepped version,
    /// otherwise the named one.
    /// </summary>
    private async Task<SteppedFirmwareInfo?> GetFirmwareInfo(string component, string version)
    {
        SteppedFirmwareInfo? firmwareInfo = null;

        try
        {
            // Get the firmware info based on whether we specified a version or want the latest
            if (string.IsNullOrWhiteSpace(version))
            {
                logger.LogDebug("Getting newest firmware version for component {Component}", component);
                firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(component, "");

                if (firmwareInfo != null && logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Newest version for {Component} is {Version}", component, firmwareInfo.Version);
                }
            }
            else
            {
                logger.LogDebug("Getting specific firmware version {Version} for component {Component}", version, component);
                firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(component, "", version, false);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to retrieve firmware information for component {Component}, version {Version}",
                component, string.IsNullOrWhiteSpace(version) ? "latest" : version);
        }

        return firmwareInfo;
    }

    private void PrepareForDownload(string component, string version, int timeoutInMinutesForDownload, CancellationToken gracefulShutdownToken = default)
    {
        // Starts a fresh record holding only Component, so size, progress and error reason from
        // the previous update do not leak into this one.
        status = new SoftwareUpdateExecutionStatusChanged { Component = component };

        logger.LogInformation("Getting download url for {Version} version of {Component} service", version, component);

        // Link the passed token so downloads stop on service shutdown too
        cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        // For example, 30 makes the token cancel 30 minutes from here. Zero cancels immediately,
        // and a negative value makes CancelAfter throw ArgumentOutOfRangeException.
        cancellationSource.CancelAfter(TimeSpan.FromMinutes(timeoutInMinutesForDownload));

        logger.LogDebug("Download timeout set to {TimeoutMinutes} minutes for {Component}",
            timeoutInMinutesForDownload, component);
    }

    /// <summary>
    /// Invoked from the downloader's Succeeded event. DownloadInstallerAsync keeps the returned
    /// task and awaits it after DownloadAsync returns.
    /// </summary>
    private async Task<bool> HandleDownloadSuccessAsync(string path, string updateKey)
    {
        logger.LogInformation("Download completed successfully to {Path} for {UpdateKey}", path, updateKey);

        try
        {
            var result = await RunUpdateInstallerAsync(path, updateKey);
            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to install update: {UpdateKey}", updateKey);
            PublishErrorStatus(SoftwareUpdateErrorReason.FailedTryingToRunInstaller);
            RecordFailedAttempt(updateKey);
            return false;
        }
    }

    private async Task<bool> RunUpdateInstallerAsync(string msi, string updateKey)
    {
        logger.LogDebug("Starting software update installation from {MsiPath}", msi);
        // Installing is published before the running-process check.
        UpdateAndPublishStatus(status with { Status = SoftwareUpdateStatus.Installing });

        var postInstallConfig = new PostInstallConfig();
        // Only the first matching process is used. If one runs in session 1, the installer gets
        // STARTAPPFORSESSIONID=1; if none runs, launch is suppressed with STARTAPPS=0.
        var runningProcess = GetRunningLensDesktopProcess();

        if (runningProcess != null)
        {
            postInstallConfig = postInstallConfig with
            {
                DontStartLens = false,
                StartLensForSessionId = runningProcess.SessionId
            };
        }
        else
        {
            postInstallConfig = postInstallConfig with
            {
                DontStartLens = true
            };
        }

        logger.LogDebug("Install configuration: DontStartLens={DontStartLens}, SessionId={SessionId}",
            postInstallConfig.DontStartLens,
            postInstallConfig.DontStartLens ? "N/A" : postInstallConfig.StartLensForSessionId);

        try
        {
            // Uses the same linked token as the download, so both the remaining timeout and
            // shutdown cancel the wait on msiexec.
            var installResult = await lensDesktopInstaller.InstallAsync(msi, postInstallConfig, cancellationSource!.Token);

            if (!installResult)
            {
                logger.LogError("Installation failed for {UpdateKey}", updateKey);
                RecordFailedAttempt(updateKey);
                PublishErrorStatus(SoftwareUpdateErrorReason.FailedTryingToRunInstaller);
                return false;
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Installation completed successfully for {UpdateKey}", updateKey);
            }
            return installResult;
        }
        catch (OperationCanceledException)
        {
            // Taken whenever this linked token is cancelled, whether by timeout or by shutdown.
            // That case records no failure and publishes no status.
            if (cancellationSource!.Token.IsCancellationRequested)
            {
                logger.LogDebug("Installation cancelled due to graceful shutdown for {UpdateKey}", updateKey);
                return false;
            }
            // Reached only when the cancellation did not come from this token source.
            logger.LogError("Installation cancelled unexpectedly for {UpdateKey}", updateKey);
            RecordFailedAttempt(updateKey);
            PublishErrorStatus(SoftwareUpdateErrorReason.FailedTryingToRunInstaller);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception during installation for update {UpdateKey}", updateKey);
            RecordFailedAttempt(updateKey);
            PublishErrorStatus(SoftwareUpdateErrorReason.FailedTryingToRunInstaller);
            return false;
        }
    }

    private IProcess? GetRunningLensDesktopProcess()
    {
        // Matches processes by a fixed name through the static process wrapper. All matches are
        // counted in the log, but only the first is returned.
        var processes = staticProcess.GetMockableProcessesByName("Valnenex Studio");
        var process = processes.FirstOrDefault();

        logger.LogDebug("Found {Count} Lens Desktop processes running", processes.Length);
        return process;
    }

    /// <summary>
    /// Resolves to true only if Succeeded fired during DownloadAsync and the install task it
    /// started then returned true. After Canceled or Failed, installTask stays null and the result
    /// is false; those handlers have already recorded the failure.
    /// </summary>
    private async Task<bool> DownloadInstallerAsync(string url, CancellationToken cancellationToken, string updateKey)
    {
        logger.LogInformation("Starting download from {Url} for update {UpdateKey}", url, updateKey);

        UpdateAndPublishStatus(status with { Status = SoftwareUpdateStatus.Downloading });

        // The lambdas are kept in locals so that finally can remove the exact same delegate
        // instances. A newly written lambda would not unsubscribe anything.
        Action cancelHandler = () => DownloadCancelHandler(updateKey);
        Action<string> failHandler = (string errorMessage) => DownloadFailHandler(errorMessage, updateKey);
        Task<bool>? installTask = null;
        // The handler only starts the install and stores its task. Nothing awaits it until
        // DownloadAsync has returned.
        Action<string> successHandler = (string path) => installTask = HandleDownloadSuccessAsync(path, updateKey);

        try
        {
            webFileDownloader.Started += DownloadStartHandler;
            webFileDownloader.ProgressChanged += DownloadProgressHandler;
            webFileDownloader.Canceled += cancelHandler;
            webFileDownloader.Failed += failHandler;
            webFileDownloader.Succeeded += successHandler;

            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);

            return installTask != null && await installTask;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to download software installer for {UpdateKey}", updateKey);
            PublishErrorStatus(SoftwareUpdateErrorReason.UnableToDownloadInstaller);
            RecordFailedAttempt(updateKey);
            return false;
        }
        finally
        {
            // The downloader is the same injected instance for every update. Unsubscribing keeps
            // handlers bound to an earlier update key from firing on later downloads.
            webFileDownloader.Started -= DownloadStartHandler;
            webFileDownloader.ProgressChanged -= DownloadProgressHandler;
            webFileDownloader.Canceled -= cancelHandler;
            webFileDownloader.Failed -= failHandler;
            webFileDownloader.Succeeded -= successHandler;
        }
    }

    /// <summary>
    /// Records the total size and resets progress to 0, which the progress handler needs for its
    /// percentage.
    /// </summary>
    private void DownloadStartHandler(long totalSizeInBytes)
    {
        logger.LogDebug("Download started, total size: {TotalSize} bytes", totalSizeInBytes);

        UpdateAndPublishStatus(status with
        {
            DownloadTotalSize = totalSizeInBytes,
            DownloadProgress = 0
        });
    }

    private void DownloadProgressHandler(long progressInBytes)
    {
        UpdateAndPublishStatus(status with { DownloadProgress = progressInBytes });

        // Calculate and log progress percentage periodically
        if (status.DownloadTotalSize is not > 0) return;

        // Skipped when the total is null or not positive, which avoids dividing by zero. The
        // truncated percentage drives logging: with a total of 200,000, progress of 50,000 gives
        // 25 and logs, while 49,999 gives 24 and does not. 0% logs too, and several events in the
        // same percent can each log.
        var progress = (int)((double)progressInBytes / status.DownloadTotalSize.Value * 100);
        if (progress % 25 == 0 && logger.IsEnabled(LogLevel.Debug)) // Log at 25% intervals to avoid flooding logs
        {
            logger.LogDebug("Download progress: {ProgressPercentage}% ({ProgressBytes}/{TotalBytes} bytes)",
                progress, progressInBytes, status.DownloadTotalSize.Value);
        }
    }

    /// <summary>
    /// Counts a download cancel or timeout as a failed attempt, unlike a cancelled installation.
    /// </summary>
    private void DownloadCancelHandler(string updateKey)
    {
        logger.LogWarning("Download canceled or timed out for {UpdateKey}", updateKey);
        PublishErrorStatus(SoftwareUpdateErrorReason.Timeout);
        RecordFailedAttempt(updateKey);
    }

    private void DownloadFailHandler(string errorMessage, string updateKey)
    {
        logger.LogError("Download failed for {UpdateKey}: {ErrorMessage}", updateKey, errorMessage);
        PublishErrorStatus(SoftwareUpdateErrorReason.UnableToDownloadInstaller);
        RecordFailedAttempt(updateKey);
    }

    /// <summary>
    /// Derives from the current status, so Component and the last download figures remain alongside
    /// Error and the reason.
    /// </summary>
    private void PublishErrorStatus(SoftwareUpdateErrorReason errorReason)
    {
        logger.LogError("Update failed with reason: {ErrorReason}", errorReason);
        UpdateAndPublishStatus(status with
        {
            Status = SoftwareUpdateStatus.Error,
            SoftwareUpdateErrorReason = errorReason
        });
    }

    private void UpdateAndPublishStatus(SoftwareUpdateExecutionStatusChanged newStatus)
    {
        // Stored before publishing, so the next `with` in any handler builds on this value.
        status = newStatus;
        subscription.Publish(status);
        logger.LogDebug("Published status update: {Status}", newStatus.Status);
    }

    private static string GetUpdateKey(string component, string version)
    {
        // For example, ("Foo", "1.2.0") gives "Foo:1.2.0". Every blank-version request for a
        // component shares one key and one counter.
        return $"{component}:{version}";
    }

    private void RecordFailedAttempt(string updateKey)
    {
        // The first failure inserts 1 and later ones add 1. The count is then read back separately
        // for logging, so with three failures, 3 >= 3 logs the disabled message.
        failedUpdateAttempts.AddOrUpdate(updateKey, 1, (_, currentCount) => currentCount + 1);

        var updatedCount = failedUpdateAttempts[updateKey];

        if (updatedCount >= maxFailedAttempts)
        {
            logger.LogError("Update {UpdateKey} has failed {FailedCount} times and will be disabled", updateKey, updatedCount);
        }
        else
        {
            logger.LogWarning("Update {UpdateKey} has failed {FailedCount} times out of {MaxFailedAttempts} allowed attempts",
                updateKey, updatedCount, maxFailedAttempts);
        }
    }

    private void ResetFailedAttempts(string updateKey)
    {
        logger.LogInformation("Resetting failure count for {UpdateKey} after successful update", updateKey);
        // Does nothing when the key has no entry.
        failedUpdateAttempts.TryRemove(updateKey, out _);
    }

    private bool HasExceededMaxFailedAttempts(string updateKey)
    {
        // A missing key means no recorded failures, which gives false.
        var exceeded = failedUpdateAttempts.TryGetValue(updateKey, out var count) && count >= maxFailedAttempts;

        if (exceeded && logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning("Update {UpdateKey} has exceeded max failure count with {FailureCount} failures", updateKey, count);
        }

        return exceeded;
    }
}
