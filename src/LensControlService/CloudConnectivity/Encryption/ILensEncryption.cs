namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// End-to-end encryption of user data sent to Lens Cloud.
/// </summary>
public interface ILensEncryption
{
    /// <summary>
    /// Each call runs a new key exchange with the cloud.
    /// </summary>
    Task<EncryptionKey> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken);

    /// <summary>
    /// Returns base64 of the ciphertext followed by the authentication tag.
    /// </summary>
    string Encrypt(string plainText, EncryptionKey encryptionKey);
}
