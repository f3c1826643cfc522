/*
 * Uploads diagnostic log archives through the device client and creates temporary log directories.
 * Each public upload method gets a stream: either a file read from disk or a compressed archive of
 * room or TC10 logs. It hands that stream to UploadLogFileAsync, which names the upload and
 * forwards it to UploadLogFilesToBlobStorage. Any exception thrown inside an upload method's try
 * block becomes a status 500 result through HandleException instead of propagating, so callers
 * must check StatusCode.
 */
using System.IO;
using System;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

public class LogFilesUploader : LogFiles.ILogFilesUploader
{
    private readonly ILogger<LogFilesUploader> _logger;
    private readonly IFileSystem _fileSystem;
    private readonly ILensDeviceClient _lensDeviceClient;
    private readonly ILogFileCompressor _logFileCompressor;

    public LogFilesUploader(
        ILogger<LogFilesUploader> logger,
        IFileSystem fileSystem,
        ILensDeviceClient lensDeviceClient,
        ILogFileCompressor logFileCompressor)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _lensDeviceClient = lensDeviceClient;
        _logFileCompressor = logFileCompressor;
    }

    public async Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken)
    {

        try
        {
            // The return awaits inside the using scope, so the file stream stays open until the
            // upload finishes and is disposed only afterwards.
            await using Stream dataStream = _fileSystem.OpenRead(path);
            return await UploadLogFileAsync(dataStream, "client", "diag", cancellationToken);
        }
        catch (Exception ex)
        {
            return HandleException(ex);
        }
    }

    public async Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken)
    {
        try
        {
            using MemoryStream? dataStream = _logFileCompressor.CompressLatestLogFiles();
            return await UploadLogFileAsync(dataStream, "pcroom", "diag", cancellationToken);
        }

        catch (Exception ex)
        {
            return HandleException(ex);
        }
    }

    public async Task<UploadDiagnosticsData> UploadTC10LogsAsync(CancellationToken cancellationToken, string deviceId)
    {
        
        try
        {
            using MemoryStream? dataStream = _logFileCompressor.CompressTC10LogFiles();
            // The device id is upper-cased into a folder-like prefix, so device "ab12" gives a
            // name starting "AB12/tc10-" and ending "-deviceLogs.zip". A null deviceId throws here
            // and is reported as status 500.
            return await UploadLogFileAsync(dataStream, deviceId.ToUpper() +"/tc10", "deviceLogs", cancellationToken);
        }

        catch (Exception ex)
        {
            return HandleException(ex);
        }
    }
    
    public string CreateTemporaryLogDirectory()
    {
        // A new GUID folder under the system temp path gives each call its own directory.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        DirectoryInfo info = Directory.CreateDirectory(path);
        
        // The access-control APIs are Windows-only, so on other platforms the directory keeps its
        // default permissions.
        if (OperatingSystem.IsWindows())
        {
            DirectorySecurity directorySecurity = info.GetAccessControl();
            // Grants the built-in Users group full control, inherited by subfolders and files
            // created later inside it.
            directorySecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(directorySecurity);
        }
        
        return path;
    }

    private async Task<UploadDiagnosticsData> UploadLogFileAsync(Stream dataStream, string diagnosticFilePrefix, string diagnosticFileSuffix, CancellationToken cancellationToken)
    {
        // The name follows the pattern prefix-yyyyMMdd-HHmmss-suffix.zip in UTC, so two uploads
        // with the same prefix and suffix in the same second get identical names.
        string diagnosticFileName = $"{diagnosticFilePrefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{diagnosticFileSuffix}.zip";
        UploadDiagnosticsData data = await _lensDeviceClient.UploadLogFilesToBlobStorage(dataStream, diagnosticFileName, cancellationToken);
        // Only StatusCode and Data are copied into a new result object.
        return new UploadDiagnosticsData { StatusCode = data.StatusCode, Data = data.Data };
    }

    private UploadDiagnosticsData HandleException(Exception ex)
    {
        _logger.LogError(ex, "Error in handling upload diagnostics message");
        // The exception message becomes the result's Data alongside status 500.
        return new UploadDiagnosticsData { StatusCode = 500, Data = ex.Message };
    }
}
