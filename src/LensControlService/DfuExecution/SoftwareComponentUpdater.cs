/*
 * Brings installed software components up to newer versions. Each component reported by the system
 * database is checked for a newer stepped version. When one exists, its installer is downloaded
 * into the DFU program-data folder, or reused if already there, and then run silently. Components
 * are handled one at a time, because each download and install is awaited before the next begins.
 */
namespace LensControlService.DfuExecution;

using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;

/// <summary>
/// Software component updater class.
/// </summary>
internal class SoftwareComponentUpdater : ISoftwareComponentUpdater
{
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ILogger<SoftwareComponentUpdater> logger;
    private readonly IWebFileDownloader webFileDownloader;
    private readonly IServiceProvider serviceProvider;
    private readonly ISystemDatabase systemDatabase;
    private readonly IFileSystem fileSystem;
    private readonly string dfuProgramDataPath;

    public SoftwareComponentUpdater(
        ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IWebFileDownloader webFileDownloader,
        IServiceProvider serviceProvider,
        ISystemDatabase systemDatabase,
        IFileSystem fileSystem)
    {
        logger = loggerFactory.CreateLogger<SoftwareComponentUpdater>();
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.webFileDownloader = webFileDownloader;
        this.serviceProvider = serviceProvider;
        this.systemDatabase = systemDatabase;
        this.fileSystem = fileSystem;
        this.dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
    }

    /// <inheritdoc />
    public async Task TryUpdateAllSoftwareComponentsAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Checking if there is software component to be updated");

        // Active in DB
        var installedComponentsWithVersion = this.systemDatabase.GetInstalledCalveBex();
        // Keys serve as component ids and values as installed versions; a null or empty version
        // skips only that component and does not stop the loop.
        foreach (var installedComponent in installedComponentsWithVersion)
        {
            if (string.IsNullOrEmpty(installedComponent.Value))
            {
                logger.LogWarning("Installed component {InstalledcomponentKey} has no version", installedComponent.Key);
                continue;
            }

            await this.UpdateSoftwareComponentAsync(installedComponent.Key, installedComponent.Value, cancellationToken);
        }
    }

    private async Task UpdateSoftwareComponentAsync(string componentId, string componentVersion, CancellationToken cancellationToken)
    {
        // TryGetNewerSteppedFirmwareVersion works for all components
        var updatedVersion = await this.firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, componentVersion);
        // A non-negative comparison means the installed version is the same as or newer than the
        // offered one, so nothing is done; installed 2.1.0 against offered 2.3.0 compares negative
        // and goes on to download.
        if (VersionsHelper.Compare(componentVersion, updatedVersion.Version) >= 0)
        {
            this.logger.LogTrace("No need to update component: {InstalledcomponentKey}", componentId);
            return;
        }

        // Download the dfu files
        var filePath = await this.DownloadUpdateAsync(updatedVersion.Url, cancellationToken);
        // A failed download comes back as null and lands in the error branch below.
        if (!string.IsNullOrEmpty(filePath))
        {
            this.logger.LogInformation("Starting process to update component: {InstalledcomponentKey}", componentId);

            // The installer type is chosen from the ending of the file name; only these two
            // endings are launched, and anything else is just logged.
            if (filePath.EndsWith("exe"))
            {
                // with installationtype quiet it will show a pop up for usercontrol, thats why we need to run the installation as very quiet automated.
                await this.StartUpdateProcessAsync(filePath, "/s /v\"/qn\"");
            }
            else if (filePath.EndsWith("msi"))
            {
                await this.StartUpdateProcessAsync(filePath, "/qn");
            }
            else
            {
                this.logger.LogError("Unsupported file type found for component: {InstalledcomponentKey} ({filePath})", componentId, filePath);
            }
        }
        else
        {
            this.logger.LogError("No DFU file found for component: {InstalledcomponentKey}", componentId);
        }
    }

    private async Task<string?> DownloadUpdateAsync(string url, CancellationToken cancellationToken)
    {
        // The local name is the last segment of the URL, so a URL ending in tool.msi maps to
        // tool.msi inside dfuProgramDataPath; the downloader is given only the folder, and the
        // code relies on it saving under that same name.
        var fileName = Path.GetFileName(url);
        var filePath = Path.Combine(this.dfuProgramDataPath, fileName);
        // A file already present under that name is reused without downloading it again.
        if (fileSystem.FileExists(filePath))
        {
            return filePath;
        }

        // Any exception from the download, including cancellation, is logged and turned into a
        // null return instead of reaching the caller.
        try
        {
            await this.webFileDownloader.DownloadAsync(url, this.dfuProgramDataPath, cancellationToken);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Failed to download firmware file");
            return null;
        }

        return filePath;
    }

    private async Task StartUpdateProcessAsync(string path, string arguments)
    {
        var process = this.serviceProvider.GetRequiredService<IProcess>();
        // Executables run directly with the given arguments; other files go through PowerShell's
        // Start-Process with -Wait, so that PowerShell does not exit before the installer does.
        if (path.EndsWith(".exe"))
        {
            process.StartInfo.FileName = path;
            process.StartInfo.Arguments = arguments;
        }
        else
        {
            // Single quotes are doubled because both values sit inside single-quoted PowerShell
            // strings, so C:\a'b.msi becomes 'C:\a''b.msi'.
            var escapedPath = path.Replace("'", "''");
            var escapedArguments = arguments.Replace("'", "''");
            process.StartInfo.FileName = "powershell.exe";
            process.StartInfo.Arguments = $"-Command \"Start-Process '{escapedPath}' -ArgumentList '{escapedArguments}' -Wait\"";
        }

        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        // UseShellExecute has to be false for standard output and error to be redirected.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
        process.EnableRaisingEvents = true;
        process.Start();
        // Awaiting exit keeps installs sequential; the wait is not tied to the caller's
        // cancellation token and lasts until the process ends.
        await process.WaitForExitAsync();
        process.Close();
    }
}
