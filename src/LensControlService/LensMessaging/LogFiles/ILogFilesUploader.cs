using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging.LogFiles
{
    /// <summary>
    /// Uploads client, room and TC10 logs; each upload returns an UploadDiagnosticsData describing
    /// the blob storage result, and all honour a cancellation token.
    /// </summary>
    public interface ILogFilesUploader
    {
        /// <summary>
        /// Uploads client (ValnenexUSB) logs to the specified URI.
        /// </summary>
        /// <param name="path">The file name to upload.</param>
        /// <param name="cancellationToken">Cancellation token for the upload.</param>
        /// <returns>A task that resolves to an UploadDiagnosticsData object which contains the response from the blob storage call and the SAS token in clear text to be used by the ValnenexUSB uploader to upload the file</returns>
        Task<UploadDiagnosticsData> UploadClientLogsAsync(string path, CancellationToken cancellationToken);

        /// <summary>
        /// Uploads Studio-generated logs to its own directory and URI.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the upload.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<UploadDiagnosticsData> UploadRoomLogsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Uploads TC10 logsLog files to the specified URI.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for the upload.</param>
        /// <param name="deviceId">The device ID to create an empty file for TC10.</param>
        /// <returns>A task that represents the asynchronous operation. Returns an UploadDiagnosticsData object containing the response from the blob storage call and the SAS token in clear text to be used by the TC10 uploader to upload the file.</returns>
        Task<UploadDiagnosticsData> UploadTC10LogsAsync(CancellationToken cancellationToken, string deviceId);

        /// <summary>
        /// Unlike the upload methods, this is synchronous and takes no cancellation token.
        /// </summary>
        string CreateTemporaryLogDirectory();
    }
}
