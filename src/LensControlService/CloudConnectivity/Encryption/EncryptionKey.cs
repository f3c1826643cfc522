namespace LensControlService.CloudConnectivity.Encryption;

/// <summary>
/// The attributes required for encryption.
/// </summary>
/// <param name="SharedSecret">The secret shared among sender and receiver.</param>
/// <param name="IVector">The initial vector to be used during encryption.</param>
public record EncryptionKey(byte[] SharedSecret, byte[] IVector);
