/*
 * Updates the service itself. It asks the firmware version getter for a newer stepped version
 * under the service's own PID and, when one exists, downloads the installer into the DFU program
 * data folder. It then launches the installer silently through PowerShell. TryUpdateServiceAsync
 * returns false when updates are disabled, the current version is unknown, no newer version exists
 * or the download fails, and true once the update process has started. Nothing here waits for the
 * installation to finish.
 */
using LensControlService.DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution.ServiceUpdate;

public class LensControlServiceUpdater : ILensControlServiceUpdater
{
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<LensControlServiceUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly IClientContextProvider clientContextProvider;
    private readonly IOptions<ServiceAutomaticUpdateOptions> updateSettings;

    /// <summary>
    /// The folder that receives downloaded installers, read once from ConstantsOptions at
    /// construction.
    /// </summary>
    private readonly string dfuProgramDataPath;
    /// <summary>
    /// The service's own product id, captured at construction and used as the lookup key for the
    /// firmware version getter.
    /// </summary>
    private readonly string lensControlServicePid;

    public LensControlServiceUpdater(ILogger<LensControlServiceUpdater> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<ServiceAutomaticUpdateOptions> updateSettings,
        IFirmwareVersionGetter firmwareVersionGetter,
        IWebFileDownloader webFileDownloader,
        IServiceProvider serviceProvider,
        IClientContextProvider clientContextProvider)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.serviceProvider = serviceProvider;
        this.updateSettings = updateSettings;
        this.clientContextProvider = clientContextProvider;

        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;

        lensControlServicePid = clientContextProvider.Pid;
    }

    public async Task<bool> TryUpdateServiceAsync(CancellationToken cancellationToken)
    {
        // The option defaults to false, so updates stay off unless configuration enables them.
        if (!updateSettings.Value.EnableAutomaticUpdate)
        {
            logger.LogInformation("Service automatic update is disabled.");
            return false;
        }

        logger.LogInformation("Checking if there is a newer service version to be updated to.");

        var currentVersion = clientContextProvider.ProductVersion;
        if (string.IsNullOrEmpty(currentVersion))
        {
            logger.LogWarning("Current service version is not available. Aborting update check.");
            return false;
        }

        logger.LogInformation("Current Room version: {CurrentVersion}", currentVersion);
        var newerStepFirmwareInfo =
            await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(lensControlServicePid, currentVersion);

        // The service counts as up to date when the current version compares equal or greater, or
        // when no version was returned.
        if (VersionsHelper.Compare(currentVersion, newerStepFirmwareInfo.Version) >= 0 ||
            string.IsNullOrEmpty(newerStepFirmwareInfo.Version))
        {
            logger.LogInformation("Service is up to date.");
            return false;
        }

        var updateFilePath = await DownloadInstallerAsync(newerStepFirmwareInfo.Url, cancellationToken);
        // The installer is started only when the download produced a path; a null path
        // short-circuits to false.
        return !string.IsNullOrEmpty(updateFilePath) && StartUpdate(updateFilePath);
    }

    /// <summary>
    /// Returns the result of Start for PowerShell, which is true once PowerShell launches. The
    /// -Wait switch only makes PowerShell itself wait for the installer, not this method.
    /// </summary>
    private bool StartUpdate(string filePath)
    {
        logger.LogDebug("Starting service update.");
        var process = serviceProvider.GetRequiredService<IProcess>();
        // Passed to the installer through Start-Process -ArgumentList to request an unattended run
        // with no restart.
        var customArgs = "-ArgumentList '/qn /passive /norestart'";
        // Inside a PowerShell single-quoted string a quote is written twice, so C:\a'b\x.msi
        // becomes 'C:\a''b\x.msi'.
        var escapedFilePath = filePath.Replace("'", "''");

        process.StartInfo.FileName = "powershell.exe";
        process.StartInfo.Arguments = $"-Command \"Start-Process '{escapedFilePath}' {customArgs} -Wait\"";
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        return process.Start();
    }

    private async Task<string?> DownloadInstallerAsync(string url, CancellationToken cancellationToken)
    {
        // The path is derived from the url's last segment, e.g. a url ending in /setup.msi gives
        // <DfuProgramDataPath>/setup.msi. It is computed here, not reported by the downloader.
        var filename = Path.GetFileName(url);
        var filePath = Path.Combine(dfuProgramDataPath, filename);
        try
        {
            await webFileDownloader.DownloadAsync(url, dfuProgramDataPath, cancellationToken);
        }
        catch (Exception e)
        {
            // Any download exception is logged and turned into a null path, so the caller reports
            // that no update happened.
            logger.LogError(e, "Failed to download firmware file");
            return null;
        }

        return filePath;
    }
}
