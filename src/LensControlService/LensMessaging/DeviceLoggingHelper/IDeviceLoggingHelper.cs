using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging.DeviceLoggingHelper
{
    /// <summary>
    /// Provides helper methods related to device logging.
    /// </summary>
    public interface IDeviceLoggingHelper
    {
        /// <summary>
        /// Waits until the file at the given path exists, the timeout elapses or cancellation is requested.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation and contains a boolean indicating whether the file was found.</returns>
        Task<bool> WaitForFileCreationAsync(string filePath, CancellationToken cancellation);

        /// <summary>
        /// Gets the path for the device logs file.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>The path for the device logs file.</returns>
        string GetDeviceLogPath(string deviceId);

        /// <summary>
        /// Uploads device logs to blob storage.
        /// </summary>
        /// <param name="path">The path of the logs to upload.</param>
        /// <param name="fileName">The file name to upload.</param>
        /// <param name="deviceId">The device ID.</param>
        /// <param name="cancellation">Cancellation token for the upload.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<UploadDiagnosticsData> UploadDeviceLogs(string path, string fileName, string deviceId, CancellationToken cancellation);
    }
}
