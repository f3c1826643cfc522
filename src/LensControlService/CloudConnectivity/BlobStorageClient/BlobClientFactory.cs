namespace LensControlService.CloudConnectivity.BlobStorageClient;

using Azure.Storage.Blobs;

/// <summary>
/// Implements <see cref="IBlobClientFactory" />: a blob client for a URI that carries its own shared access signature.
/// </summary>
public class BlobClientFactory : IBlobClientFactory
{
    /// <summary>
    /// The shared access signature in the URI authorizes the requests, so no credential is passed.
    /// </summary>
    public BlobClient CreateBlobClient(Uri blobUri) => new(blobUri);
}
