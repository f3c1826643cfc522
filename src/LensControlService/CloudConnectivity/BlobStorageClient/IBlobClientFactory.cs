namespace LensControlService.CloudConnectivity.BlobStorageClient;

using Azure.Storage.Blobs;

/// <summary>
/// Creates clients for the blobs that the IoT hub hands out for file uploads.
/// </summary>
public interface IBlobClientFactory
{
    /// <summary>
    /// blobUri is expected to carry its own shared access signature in the query.
    /// </summary>
    BlobClient CreateBlobClient(Uri blobUri);
}
