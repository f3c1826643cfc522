/*
 * Agrees an AES-GCM key with Lens Cloud for a user and encrypts text with it.
 * GetEncryptionKeyAsync creates a fresh P-256 key pair and a random vector, sends both
 * base64-encoded through the exchangePublicKey query, and derives a shared secret from the
 * server's public key. It pairs that secret with the server's vector. Encrypt uses the key and
 * vector as they are stored in the EncryptionKey.
 */
namespace LensControlService.CloudConnectivity.Encryption;

using System.Security.Cryptography;
using System.Text;
using LensControlService.CloudConnectivity.GraphQl;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;

/// <summary>
/// Implements <see cref="ILensEncryption" />: an elliptic-curve Diffie-Hellman key exchange with Lens Cloud (exchangePublicKey),
/// whose shared secret and the server's vector encrypt with AES-GCM.
/// </summary>
public class LensEncryption : ILensEncryption
{
    /// <summary>
    /// The full 16-byte GCM tag is appended after the ciphertext, so the output is always the UTF-8
    /// length plus 16 bytes.
    /// </summary>
    private const int TagSizeInBytes = 16;

    private readonly IGraphQlQuery graphQlQuery;

    public LensEncryption(IGraphQlQuery graphQlQuery)
    {
        this.graphQlQuery = graphQlQuery;
    }

    public async Task<EncryptionKey> GetEncryptionKeyAsync(string userOID, string tenantToken, CancellationToken cancellationToken)
    {
        using ECDiffieHellman clientKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // AesGcm's largest nonce size is 12 bytes. This client vector is only sent to the server;
        // the nonce used later is the server's vector.
        byte[] clientVector = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        ExchangePublicKeyModelRootObject response = await this.graphQlQuery.ExchangePublicKeyAsync(
            Convert.ToBase64String(clientVector),
            Convert.ToBase64String(clientKey.ExportSubjectPublicKeyInfo()),
            userOID,
            tenantToken,
            cancellationToken);
        ExchangePublicKey? exchange = response?.ExchangePublicKey;
        // Fails unless the response reports success and carries both the server key and the server
        // vector; a null response or a null ExchangePublicKey also ends up here.
        if (exchange is not { Success: true, ServerPublicKey: not null, ServerVector: not null })
        {
            throw new CryptographicException("The public key exchange with Lens Cloud failed");
        }

        using ECDiffieHellman serverKey = ECDiffieHellman.Create();
        serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(exchange.ServerPublicKey), out _);
        // DeriveKeyFromHash hashes the raw ECDH secret with SHA-256, which gives 32 bytes, so
        // AES-GCM runs with a 256-bit key.
        byte[] sharedSecret = clientKey.DeriveKeyFromHash(serverKey.PublicKey, HashAlgorithmName.SHA256);
        return new EncryptionKey(sharedSecret, Convert.FromBase64String(exchange.ServerVector));
    }

    public string Encrypt(string plainText, EncryptionKey encryptionKey)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSizeInBytes];
        using AesGcm aes = new(encryptionKey.SharedSecret, TagSizeInBytes);
        aes.Encrypt(encryptionKey.IVector, plain, cipher, tag);
        // Example: "hi" gives 2 cipher bytes plus 16 tag bytes, and those 18 bytes encode to 24
        // base64 characters.
        return Convert.ToBase64String([.. cipher, .. tag]);
    }
}
