/*
 * Builds paths for compressed device log files, waits for such a file to appear, and uploads it to
 * blob storage through the device client. Each path sits in a per-device subfolder of the
 * configured devices-data-logs folder, and that subfolder is created on demand. The wait polls
 * every 500 ms until a deadline set by the configured timeout. Upload reads the whole file into
 * memory and sends it under a folder named after the upper-cased device ID. Apart from values read
 * once in the constructor, the methods share no state.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging.DeviceLoggingHelper
{
    internal class DeviceLoggingHelper : IDeviceLoggingHelper
    {
        private readonly ILogger<DeviceLoggingHelper> logger;
        private readonly ILensDeviceClient lensDeviceClient;
        private readonly IFileSystem fileSystem;
        private readonly string devicesDataLogsPath;
        private readonly double remoteLogDownloadTimeoutSeconds;

        public DeviceLoggingHelper(
            ILogger<DeviceLoggingHelper> logger,
            IOptions<ConstantsOptions> constantsOptions,
            ILensDeviceClient lensDeviceClient,
            IFileSystem fileSystem,
            IOptions<LensOptions> lensOptions)
        {
            this.logger = logger;
            this.lensDeviceClient = lensDeviceClient;
            this.fileSystem = fileSystem;
            this.devicesDataLogsPath = constantsOptions.Value.DevicesDataLogsPath;
            this.remoteLogDownloadTimeoutSeconds = lensOptions.Value.RemoteLogDownloadTimeoutSeconds;
        }

        public string GetDeviceLogPath(string deviceId)
        {
            // The pattern has a single "d", so days 1 to 9 get no leading zero; the name is
            // deviceId-timestamp-deviceLogs.gz.
            var fileName = deviceId + "-" + DateTime.UtcNow.ToString("yyyyMMd-HHmmss") + "-deviceLogs.gz";
            var downloadLogsPath = fileSystem.Combine(this.devicesDataLogsPath, deviceId);
            // If creating the folder fails, the error is only logged, so the returned path may
            // point into a folder that does not exist.
            CreateDirectoryForDownloadLogs(downloadLogsPath);
            var filePath = fileSystem.Combine(downloadLogsPath, fileName);
            return filePath;
        }

        private void CreateDirectoryForDownloadLogs(string path)
        {
            try
            {
                if (!fileSystem.DirectoryExists(path))
                {
                    fileSystem.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error setting up device log directory and/or log files. {E}", ex);
            }
        }

        public async Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation)
        {
            // The deadline is computed once; a zero or negative timeout skips the loop and returns
            // false without checking for the file.
            var endTime = DateTime.UtcNow.Add(TimeSpan.FromSeconds(remoteLogDownloadTimeoutSeconds));
            while (DateTime.UtcNow < endTime && !cancellation.IsCancellationRequested)
            {
                if (fileSystem.FileExists(filePath))
                {
                    logger.LogDebug("File found at {FilePath}", filePath);
                    return true;
                }
                // If cancellation is requested during the delay, this throws
                // OperationCanceledException instead of returning false.
                await Task.Delay(500, cancellation).ConfigureAwait(false);
            }
            return false;
        }

        public async Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation)
        {
            var uploadDiagnosticData = new UploadDiagnosticsData();
            if (!fileSystem.FileExists(path))
            {
                this.logger.LogError("file {Path} doesn't exist, canceling file upload.", path);
                // This check is outside the try block, so a missing file is logged once here and
                // not again by the catch below.
                throw new FileNotFoundException("Device logs file doesn't exist, upload not possible.", path);
            }

            try
            {
                cancellation.ThrowIfCancellationRequested();
                // For example, device "ab12" and file "x.gz" give the blob path "AB12/x.gz".
                var finalDirectory = $"{deviceId.ToUpper()}/{fileName}";

                using (var zipFileStream = fileSystem.OpenRead(path))
                using (var zipMemoryStream = new MemoryStream())
                {
                    // CopyTo leaves the memory stream at its end, so it must be rewound to
                    // position 0 before the upload reads it.
                    zipFileStream.CopyTo(zipMemoryStream);
                    // send the memory stream since we need to drop file handles and stay sync with device interface
                    zipMemoryStream.Position = 0;
                    uploadDiagnosticData = await this.lensDeviceClient.UploadLogFilesToBlobStorage(zipMemoryStream, finalDirectory, cancellation).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error uploading device logs for {DeviceId}", deviceId);
                // Every failure, including cancellation, is logged and then rethrown unchanged to
                // the caller.
                throw;
            }

            return uploadDiagnosticData;
        }
    }
}
