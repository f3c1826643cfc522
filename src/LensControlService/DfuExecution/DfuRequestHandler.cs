/*
 * Runs one firmware update (DFU) request for one device. It first picks an executor, using the
 * normal one or falling back to a recovery executor. It then settles on a firmware file, which is
 * either a path given in the request, a file already cached under the DFU data folder, or a fresh
 * download. Finally it runs the executor and maps its exit code to a final DfuStatus. Each step
 * builds a new status from the previous one and publishes it through the subscription, so events
 * carry forward earlier fields. An empty dfuFile after the firmware step ends the run with
 * whatever status was last published. Executor and downloader events are wired to this instance
 * only for the duration of their calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.Executors;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FirmwareInfo = LensControlService.Utilities.FirmwareInfo;

namespace LensControlService.DfuExecution;

/// <summary>
/// Holds per-request state, so one instance serves one run of ExecuteDfuRequest.
/// </summary>
class DfuRequestHandler
{
    /// <summary>
    /// Exit code from the DFU executor indicating "Same software version already installed – skipping".
    /// </summary>
    private const int ExitCodeSameVersion = 402;

    /// <summary>
    /// Only its token is used, passed to the firmware download so the download can be cancelled
    /// from outside.
    /// </summary>
    private readonly CancellationTokenSource cancellation;

    private readonly ISubscription subscription;

    private readonly ScheduleDfuRequested dfuRequest;

    /// <summary>
    /// Mutated in recovery mode, where LensProductId is overwritten before firmware lookup and
    /// execution.
    /// </summary>
    private readonly DeviceData deviceData;

    private readonly ConstantsOptions constantsOptions;

    private ILogger logger;
    private IFileSystem fileSystem;
    private ILocalDfuRepository localDfuRepository;

    private Executor.IExecutor dfuExecutor;
    private IWebFileDownloader webFileDownloader;
    private IFirmwareVersionGetter firmwareVersionGetter;

    private IDfuSupportedDevicesHelper dfuSupportedDevicesHelper;

    /// <summary>
    /// Last published status; each update is a `with` copy of it, so a field set earlier stays in
    /// later events until another step overwrites it.
    /// </summary>
    private DfuStatusChanged status;
    /// <summary>
    /// Set by ReportCanceled during a download and read by DownloadFirmware to form its return
    /// value.
    /// </summary>
    private bool canceled;

    /// <summary>
    /// Starts as an empty instance and is replaced by GetFirmwareInfo before a download.
    /// </summary>
    private SteppedFirmwareInfo firmwareInfo = new SteppedFirmwareInfo();

    /// <summary>
    /// Stays empty until a firmware path is known; ExecuteDfuRequest stops before running the
    /// executor if it is still empty.
    /// </summary>
    private string dfuFile = string.Empty;

    public DfuRequestHandler(
        IServiceProvider serviceProvider,
        ISubscription subscription,
        DfuData dfuData,
        CancellationTokenSource cancellation,
        ConstantsOptions constantsOptions)
    {
        this.subscription = subscription;
        this.cancellation = cancellation;
        this.constantsOptions = constantsOptions;
        this.logger = serviceProvider.GetRequiredService<ILoggerFactory>()
            .CreateLogger<ILogger<DfuRequestHandler>>();
        this.fileSystem = serviceProvider.GetRequiredService<IFileSystem>();
        this.localDfuRepository = serviceProvider.GetRequiredService<ILocalDfuRepository>();
        this.dfuExecutor = serviceProvider.GetRequiredService<Executor.IExecutor>();
        this.webFileDownloader = serviceProvider.GetRequiredService<IWebFileDownloader>();
        this.firmwareVersionGetter = serviceProvider.GetRequiredService<IFirmwareVersionGetter>();
        this.dfuSupportedDevicesHelper = serviceProvider.GetRequiredService<IDfuSupportedDevicesHelper>();

        // The incoming status is the base every published status is copied from.
        this.status = dfuData.StatusChange;
        this.dfuRequest = dfuData.Request;
        this.deviceData = dfuData.DeviceData;
    }

    /// <summary>
    /// Publishes Executing first, then resolves the executor and firmware, runs the executor and
    /// returns the final status; early exits return Failed or the status left by the firmware step.
    /// </summary>
    public async Task<DfuStatus> ExecuteDfuRequest()
    {
        logger.LogInformation(
            "Start processing DFU request {DfurequestId} for {DfurequestDeviceid}",
            dfuRequest.Id,
            dfuRequest.DeviceId);

        // publish scheduled event for the request
        UpdateAndPublishStatus(status with { ScheduleStatus = DfuStatus.Executing });

        var executorPath = GetExecutorPath(deviceData);
        var recoveryMode = false;
        // No normal executor for this device, so try the one for devices stuck in a failed DFU and
        // mark the run as recovery.
        if (executorPath == null)
        {
            executorPath = GetStuckDfuExecutorPath(deviceData);
            recoveryMode = true;
            logger.LogInformation("Dfu with recovery mode for device with pid: {DevicedataPid}", deviceData.Pid);
        }

        // Neither executor is available: the request is marked Failed with DfuNotSupported, and
        // the download is reported as Canceled because it never started.
        if (executorPath == null)
        {
            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = DfuStatus.Failed, // Do not repeat DFU
                FailedToStartStatus =
                    DfuFailedToStartEvents.DfuNotSupported, // we have not tried to start the executor
                DfuFileDownloadStatus = DownloadStatus.Canceled, // we havent tried to download
            });

            return DfuStatus.Failed;
        }

        if (recoveryMode)
        {
            // In recovery the lens product id is the device Pid minus one, e.g. Pid "1235" gives
            // "1234"; int.Parse throws on a non-numeric Pid, and this line is outside the try
            // below.
            deviceData.LensProductId = (int.Parse(deviceData.Pid) - 1).ToString();
        }

        await SetDfuFirmwareFile();

        // Reached after a missing URL (Failed), an up-to-date device (NotNeeded), a canceled or
        // failed download, or any download that never reported success, since only ReportSucceeded
        // sets dfuFile on that path.
        if (string.IsNullOrWhiteSpace(dfuFile))
        {
            logger.LogDebug(
                "Dfu file is empty, not doing DFU. Status finished with: {StatusSchedulestatus} for device: {StatusDeviceid}",
                status.ScheduleStatus,
                status.DeviceId);
            return status.ScheduleStatus;
        }

        try
        {
            // Handlers are attached only around ProcessAsync and removed in finally, so the
            // executor stops calling into this instance once the run ends.
            dfuExecutor.ProgressChanged += OnExecutorProgressChanged;
            dfuExecutor.ReplugDeviceState += OnExecutorReplugDeviceState;

            var exitCode = await dfuExecutor.ProcessAsync(new DfuData
            {
                Request = dfuRequest,
                FirmwarePath = dfuFile,
                ExecutorPath = executorPath,
                DeviceData = deviceData,
                RecoveryMode = recoveryMode,
                LanguageId = dfuRequest.LanguageId
            });
            try
            {
                // Only firmware stored under the DFU data folder is deleted, and only after exit
                // code 0; a caller-supplied file elsewhere is kept, and a failed delete is just
                // logged.
                if (exitCode == 0 && dfuFile.Contains(constantsOptions.DfuProgramDataPath))
                {
                    fileSystem.DeleteFile(dfuFile);
                    logger.LogInformation("Successfully deleted firmware file: {Dfufile}", dfuFile);
                }
            }
            catch (Exception e)
            {
                logger.LogError("Failed to delete firmware file: {Dfufile}. Exception: {Ex}", dfuFile, e);
            }

            // Treat 402 (same version already installed) as NotNeeded rather than Failed.
            DfuStatus finalStatus = exitCode switch
            {
                0 => DfuStatus.Succeeded,
                ExitCodeSameVersion => DfuStatus.NotNeeded,
                _ => DfuStatus.Failed
            };

            // Exit codes map as 0 to Succeeded, 402 to NotNeeded and any other value, e.g. 1, to
            // Failed.
            if (exitCode == ExitCodeSameVersion)
            {
                logger.LogInformation(
                    "DFU executor reported device already up-to-date (exit code {ExitCode}) for device {DeviceId} - treating as NotNeeded",
                    exitCode,
                    deviceData.DeviceId);
            }

            // DfuFailedInProcessStatus is set to Other only for Failed and cleared to null
            // otherwise; the version reported is whatever deviceData holds after the executor
            // call.
            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = finalStatus,
                DfuFailedInProcessStatus = finalStatus == DfuStatus.Failed
                    ? DfuFailedInProcessEvents.Other
                    : null,
                ExecutorReturn = exitCode,
                FirmwareVersion = deviceData.FirmwareVersion,
            });
            logger.LogInformation(
                "DFU request {DfurequestId} for {DfurequestDeviceid} is completed.",
                dfuRequest.Id,
                dfuRequest.DeviceId);
            return finalStatus;
        }
        catch (Exception e)
        {
            // Should not happen as DFU executor will handle exceptions itself
            logger.LogError(
                "DFU request {DfurequestId} for {DfurequestDeviceid} failed: {Ex}",
                dfuRequest.Id,
                dfuRequest.DeviceId,
                e);

            // No status is published here, so subscribers keep seeing Executing as the last state
            // for this request.
            return DfuStatus.Failed;
        }
        finally
        {
            dfuExecutor.ProgressChanged -= OnExecutorProgressChanged;
            dfuExecutor.ReplugDeviceState -= OnExecutorReplugDeviceState;
        }
    }

    // If firmware url or version or id was set - we have to just do DFU using it, without checking for the latest version available!
    private async Task SetDfuFirmwareFile()
    {
        // Precedence: an explicit firmware file is used as given with no version check; otherwise
        // firmware info is resolved and the file is downloaded.
        if (string.IsNullOrWhiteSpace(dfuRequest.FirmwareFile))
        {
            // Have to download file from url
            await GetFirmwareInfo();

            // Without a URL nothing can be downloaded, so the request ends Failed with
            // NotAvailable and dfuFile stays empty.
            if (string.IsNullOrWhiteSpace(firmwareInfo?.Url))
            {
                logger.LogDebug(
                    "Firmware URL for device with id {DeviceId} is not available", deviceData.DeviceId);

                UpdateAndPublishStatus(status with
                {
                    ScheduleStatus = DfuStatus.Failed, DfuFileDownloadStatus = DownloadStatus.NotAvailable
                });
                return;
            }

            logger.LogTrace("Firmware info retrieved: {@Firmwareinfo}", firmwareInfo);
            logger.LogTrace("Device data: {@Devicedata}", deviceData);

            // Newest Firmware is the same version as current firmware version
            if ((VersionsHelper.Compare(firmwareInfo.ProductSoftwareVersion, deviceData.FirmwareVersion) == 0 &&
                 string.IsNullOrWhiteSpace(dfuRequest.LanguageId)) ||
                string.IsNullOrEmpty(firmwareInfo?.Version))
            {
                // Reached when the resolved software version equals the device's and no language
                // was requested, or when the firmware has no version; a requested LanguageId
                // forces the update even at the same version.
                logger.LogDebug(
                    "Firmware version for device with id {DeviceId} is up to date, DFU is not needed.",
                    deviceData.DeviceId);

                UpdateAndPublishStatus(status with
                {
                    ScheduleStatus = DfuStatus.NotNeeded, DfuFileDownloadStatus = DownloadStatus.NotNeeded
                });
                return;
            }

            // Its return value is not used; success is signalled only by dfuFile being set.
            await DownloadFirmware();
        }
        else
        {
            // Surrounding double quotes are removed, e.g. "\"C:\\fw.zip\"" becomes C:\fw.zip, and
            // the download status is reported as NotNeeded.
            dfuFile = dfuRequest.FirmwareFile.Trim('"');
            UpdateAndPublishStatus(status with
            {
                DfuFileDownloadStatus = DownloadStatus.NotNeeded,
                ArchiveFile = dfuFile
            });
        }
    }

    /// <summary>
    /// Resolves firmware info in this order: request URL, then request firmware id, then request
    /// version, and otherwise the newer stepped version for the device's current firmware.
    /// </summary>
    private async Task GetFirmwareInfo()
    {
        if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareUrl))
        {
            // Firmware url is already provided
            firmwareInfo = new SteppedFirmwareInfo
            {
                Url = dfuRequest.FirmwareUrl,
                Id = dfuRequest.FirmwareId ?? string.Empty,
                Version = dfuRequest.FirmwareVersion ?? string.Empty,
                ProductSoftwareVersion = dfuRequest.FirmwareVersion ?? string.Empty
            };
        }
        else if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareId))
        {
            // Do not need to find the FW for newest dfu, because we found it on the device side
            // Get firmware info from the cloud service
            logger.LogDebug(
                "Querying cloud for firmware info based on id: {DfurequestFirmwareid} ", dfuRequest.FirmwareId);
            // Item1 is the list of available versions; First throws if no entry has the requested
            // id, and that exception leaves ExecuteDfuRequest uncaught because the firmware step
            // runs outside its try.
            var firmwareFromCloud =
                (await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId))
                .Item1
                .First(i => i.Id == dfuRequest.FirmwareId);

            firmwareInfo = new SteppedFirmwareInfo
            {
                Url = firmwareFromCloud.Url, Id = firmwareFromCloud.Id ?? string.Empty,
                Version = firmwareFromCloud.Version ?? string.Empty
            };
        }
        else if (!string.IsNullOrWhiteSpace(dfuRequest.FirmwareVersion))
        {
            // Do not need to find the FW for newest dfu, because we found it on the device side
            // Get firmware info from the cloud service
            logger.LogDebug(
                "Querying cloud for firmware info based on version: {DfurequestFirmwareversion} ",
                dfuRequest.FirmwareVersion);
            firmwareInfo = await firmwareVersionGetter.GetFirmwareInfoByVersion(
                deviceData.LensProductId, dfuRequest.FirmwareVersion, dfuRequest.FirmwareVersion, true);
        }
        else
        {
            // Get latest firmware from the cloud service
            logger.LogDebug(
                "Trying to get firmware with this pid: {DevicedataLensproductid}", deviceData.LensProductId);

            firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                deviceData.LensProductId, deviceData.FirmwareVersion);
        }
    }

    /// <summary>
    /// Downloader Started handler: records the total size and the firmware version being fetched.
    /// </summary>
    private void ReportStarted(long fileSize)
    {
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadProgressTotal = fileSize, FirmwareVersion = firmwareInfo.Version
        });
    }

    /// <summary>
    /// Downloader progress handler: reports bytes received so far.
    /// </summary>
    private void ReportProgress(long downloadedBytes)
    {
        UpdateAndPublishStatus(status with { DfuFileDownloadProgressReceived = downloadedBytes });
    }

    /// <summary>
    /// Sets the canceled flag as well as publishing Canceled, so DownloadFirmware returns false.
    /// </summary>
    private void ReportCanceled()
    {
        canceled = true;
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadStatus = DownloadStatus.Canceled,
            ScheduleStatus = DfuStatus.Canceled,
            DfuFileDownloadProgressReceived = null,
        });
    }

    /// <summary>
    /// The only place a downloaded file's path reaches dfuFile; it also clears the total size from
    /// the status.
    /// </summary>
    private void ReportSucceeded(string path)
    {
        dfuFile = path;
        UpdateAndPublishStatus(status with
        {
            DfuFileDownloadStatus = DownloadStatus.Succeeded, ArchiveFile = path, DfuFileDownloadProgressTotal = null
        });
    }

    /// <summary>
    /// The reason text is ignored; a failed download is reported as an incomplete firmware archive.
    /// </summary>
    private void ReportFailed(string reason)
    {
        UpdateAndPublishStatus(status with
        {
            ScheduleStatus = DfuStatus.Failed,
            DfuFileDownloadStatus = DownloadStatus.Failed,
            FailedToStartStatus = DfuFailedToStartEvents.DfuIncompleteFirmwareArchive
        });
    }

    /// <summary>
    /// The cached file name is the last segment of the URL, e.g. …/lens_1_2.zip becomes
    /// lens_1_2.zip under the DFU data folder; an existing file is reused unless it is named
    /// dfu.zip, which is always downloaded again.
    /// </summary>
    private async Task<bool> DownloadFirmware()
    {
        string urlFolderName = Path.GetFileName(firmwareInfo.Url);
        var dfuFilePath = Path.Combine(constantsOptions.DfuProgramDataPath, urlFolderName);
        if (fileSystem.FileExists(dfuFilePath) && urlFolderName != "dfu.zip")
        {
            UpdateAndPublishStatus(
                status with { DfuFileDownloadStatus = DownloadStatus.NotNeeded });
            dfuFile = dfuFilePath;
            return true;
        }

        try
        {
            UpdateAndPublishStatus(
                status with { DfuFileDownloadStatus = DownloadStatus.InProgress });

            // Handlers are attached before the download starts and removed in finally, so they
            // cannot fire for a later download.
            webFileDownloader.Started += ReportStarted;
            webFileDownloader.ProgressChanged += ReportProgress;
            webFileDownloader.Canceled += ReportCanceled;
            webFileDownloader.Succeeded += ReportSucceeded;
            webFileDownloader.Failed += ReportFailed;

            // The file is saved into the DFU data folder; its final path arrives only through the
            // Succeeded event.
            await webFileDownloader.DownloadAsync(
                firmwareInfo.Url, constantsOptions.DfuProgramDataPath, cancellation.Token);
        }
        catch (Exception e)
        {
            // A thrown download error is published the same way as the Failed event.
            logger.LogError(e, "Failed to download firmware file");

            UpdateAndPublishStatus(status with
            {
                ScheduleStatus = DfuStatus.Failed,
                DfuFileDownloadStatus = DownloadStatus.Failed,
                FailedToStartStatus = DfuFailedToStartEvents.DfuIncompleteFirmwareArchive
            });
            return false;
        }
        finally
        {
            webFileDownloader.Started -= ReportStarted;
            webFileDownloader.ProgressChanged -= ReportProgress;
            webFileDownloader.Canceled -= ReportCanceled;
            webFileDownloader.Succeeded -= ReportSucceeded;
            webFileDownloader.Failed -= ReportFailed;
        }

        return !canceled;
    }

    private string GetExecutorPath(DeviceData deviceData)
    {
        var executorId = dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForDevice(deviceData);
        return GetBundledExecutorPath(executorId);
    }

    private string GetStuckDfuExecutorPath(DeviceData deviceData)
    {
        var executorId = dfuSupportedDevicesHelper.QueryDfuExecutorFileNameForStuckDfuDevice(deviceData);
        return GetBundledExecutorPath(executorId);
    }

    /// <summary>
    /// Returns null when there is no executor id, when the repository gives a blank path, or when
    /// the lookup throws (the exception is logged).
    /// </summary>
    private string? GetBundledExecutorPath(ExecutorData? executorId)
    {
        if (executorId == null)
        {
            return null;
        }

        try
        {
            var executorPath = this.localDfuRepository.CheckGetBundledExecutor(executorId);
            if (string.IsNullOrWhiteSpace(executorPath))
            {
                return null;
            }

            return executorPath;
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to get executor package path!");
        }

        return null;
    }

    /// <summary>
    /// Ignores progress for other requests or devices; it publishes a copy without storing it, so
    /// Progress is not carried into later status events.
    /// </summary>
    private void OnExecutorProgressChanged(Guid dfuRequestId, string deviceSerialNumber, string progress)
    {
        if (dfuRequestId != this.dfuRequest.Id || deviceSerialNumber != this.deviceData.SerialNumber)
        {
            return;
        }

        this.subscription.Publish(status with { Progress = progress });
    }

    /// <summary>
    /// Only the request id is checked here; the replug event takes its ids from the current status.
    /// </summary>
    private void OnExecutorReplugDeviceState(Guid dfuRequestId)
    {
        if (dfuRequestId != this.dfuRequest.Id)
        {
            return;
        }

        this.subscription.Publish(new DeviceRequestedToBeReplugged
        {
            RequestId = status.DfuRequestId, DeviceId = status.DeviceId
        });
    }

    /// <summary>
    /// Stores before publishing, so the next `with` copy builds on this update.
    /// </summary>
    private void UpdateAndPublishStatus(DfuStatusChanged newStatus)
    {
        this.status = newStatus;
        this.subscription.Publish(this.status);
    }
}
