/*
 * Moves a plaintext JSON secrets file that sits beside the application into the key-value database
 * in encrypted form, and reads configuration values back from that JSON. A transfer reads the file
 * bytes and encrypts them with a fresh AES-CBC key and IV. It then wraps the AES key with
 * RSA-OAEP-SHA256 under a machine-scoped CNG key, saves the ciphertext, IV and wrapped key as
 * three database entries, and truncates the file. GetValue reads the same three entries, decrypts
 * when possible and otherwise reads the file text, then walks a colon-separated path through the
 * JSON. Both directions choose the CNG provider from the same constructor flag, so reads must use
 * the setting the transfer used.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LensControlService.Database;

public class ProtectedStorage(IKeyValueDatabase database,
    ILogger<ProtectedStorage> logger, IFileSystem fileSystem, bool useMicrosoftSoftwareKeyStorageProvider = false) : IProtectedStorage
{
    private const string keyName = "ValnenexLens";
    private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
    private readonly IKeyValueDatabase database = database;
    private readonly ILogger<ProtectedStorage> logger = logger;
    private readonly IFileSystem fileSystem = fileSystem;
    private readonly bool useMicrosoftSoftwareKeyStorageProvider = useMicrosoftSoftwareKeyStorageProvider;
    private static readonly string secretsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secrets.json");

    public async Task TransferSecretsAsync(CancellationToken cancellationToken)
    {
        // Only a sharing violation on the file sets this, so every other outcome runs the body
        // once.
        bool retry;

        do
        {
            try
            {
                retry = false;
                Stream fs = fileSystem.OpenFile(secretsPath);
                await using (fs)
                {
                    // Breaking here leaves the do-while entirely, and the using block still
                    // disposes the stream.
                    if (fileSystem.IsFileEmpty(fs))
                    {
                        logger.LogDebug("File {SecretsPath} empty, skipping transfer", secretsPath);
                        break;
                    }

                    // Off Windows the file is left untouched, which matches GetValue falling back
                    // to reading the file there.
                    if (!OperatingSystem.IsWindows())
                    {
                        logger.LogDebug("CNG key storage provider is not supported on this OS");
                        break;
                    }

                    // The database writes come before truncation, so a failure while encrypting or
                    // saving leaves the plaintext file as it was.
                    var plainData = await ReadFileDataAsync(fs, cancellationToken);
                    using Aes aes = GenerateAes();
                    byte[] protectedData = EncryptData(plainData, aes);
                    using CngKey key = GetOrCreateCngKey(useMicrosoftSoftwareKeyStorageProvider);

                    await SaveEncryptedDataToDatabaseAsync(database, logger, protectedData, aes.IV, cancellationToken);
                    await SaveEncryptedAesKeyToDatabaseAsync(database, aes.Key, key, cancellationToken);
                    await ClearFileContentsAsync(fs);
                }
            }
            catch (CryptographicException cex)
            {
                // This exits without retrying, and the file keeps its contents if the exception
                // came before truncation.
                logger.LogError(cex, "CNG key access denied — running without machine-level key protection. Secrets will not be encrypted with CNG");
                break;
            }
            catch (IOException ex)
            {
                // Retries repeat every 500 ms for as long as the file stays locked; cancellation
                // makes Task.Delay throw, which ends the loop by propagating.
                retry = await HandleIOExceptionAsync(ex, logger, cancellationToken);
            }
        } while (retry);
    }

    public string GetValue(string key)
    {
        var plainString = DecryptOrReadSecrets();
        // An empty result covers a failed decryption, an empty file and empty decrypted text
        // alike.
        return string.IsNullOrEmpty(plainString) ? string.Empty : ExtractValueFromJson(plainString, key);
    }

    private static async Task<byte[]> ReadFileDataAsync(Stream fs, CancellationToken cancellationToken)
    {
        var plainData = new byte[fs.Length];
        await fs.ReadExactlyAsync(plainData.AsMemory(0, (int)fs.Length), cancellationToken);
        return plainData;
    }

    private static async Task SaveEncryptedDataToDatabaseAsync(IKeyValueDatabase database, ILogger logger, byte[] protectedData, byte[] iv, CancellationToken cancellationToken)
    {
        var protectedString = Convert.ToBase64String(protectedData);
        
        logger.LogInformation("Transferring secrets from {SecretsPath}", secretsPath);
        // The entry names written here are the ones DecryptOrReadSecrets reads back, so they must
        // stay in step.
        await database.SaveAsync("GraphQlSecrets", protectedString, cancellationToken);
        await database.SaveAsync("file.iv", Convert.ToBase64String(iv), cancellationToken);
    }

    private static async Task ClearFileContentsAsync(Stream fs)
    {
        // The file is truncated in place rather than deleted, so it still exists but reads as
        // empty on the next transfer.
        fs.Seek(0, SeekOrigin.Begin);
        fs.SetLength(0);
        await fs.FlushAsync();
    }

    private static async Task SaveEncryptedAesKeyToDatabaseAsync(IKeyValueDatabase database, byte[] aesKey, CngKey key, CancellationToken cancellationToken)
    {
        using var rsa = new RSACng(key);
        // Only the symmetric key goes through RSA, since OAEP can encrypt just a small payload,
        // far less than a whole secrets file.
        var encrypted = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
        
        await database.SaveAsync("TPM", Convert.ToBase64String(encrypted), cancellationToken);
    }

    private static async Task<bool> HandleIOExceptionAsync(IOException ex, ILogger logger, CancellationToken cancellationToken)
    {
        // Any other IOException is swallowed and ends the loop without a transfer.
        if (ex.HResult == ERROR_SHARING_VIOLATION)
        {
            logger.LogWarning("File {SecretsPath} is used by other process", secretsPath);
            await Task.Delay(500, cancellationToken);
            logger.LogDebug("Retrying secret transfer");
            return true;
        }

        return false;
    }

    private static Aes GenerateAes()
    {
        var aes = Aes.Create();
        aes.GenerateKey();
        aes.GenerateIV();
        // Mode and padding must match DecryptData, or decryption fails on padding.
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes;
    }

    private static byte[] EncryptData(byte[] plainData, Aes aes)
    {
        using ICryptoTransform encryptor = aes.CreateEncryptor();
        // PKCS7 always adds padding up to a 16-byte boundary, for example 100 plain bytes become
        // 112, and 16 become 32.
        return encryptor.TransformFinalBlock(plainData, 0, plainData.Length);
    }

    private string DecryptOrReadSecrets()
    {
        var protectedData = database.Read("GraphQlSecrets");
        var encryptedAesKeyData = database.Read("TPM");
        var encryptedIvData = database.Read("file.iv");
        
        // The file is the source whenever not on Windows or before any transfer has stored
        // ciphertext.
        return OperatingSystem.IsWindows() && !string.IsNullOrEmpty(protectedData)
            ? DecryptSecrets(protectedData, encryptedAesKeyData, encryptedIvData)
            : fileSystem.ReadAllText(secretsPath);
    }

    private string DecryptSecrets(string protectedDataBase64, string encryptedAesKeyDataBase64, string ivDataBase64)
    {
        // A stored ciphertext without its IV or wrapped key yields an empty result rather than a
        // partial decryption.
        if (string.IsNullOrWhiteSpace(protectedDataBase64) || string.IsNullOrWhiteSpace(encryptedAesKeyDataBase64) || string.IsNullOrWhiteSpace(ivDataBase64))
        {
            logger.LogError("One or more required Base64 strings are null or empty");
            return string.Empty;
        }
        
        try
        {
            var provider = useMicrosoftSoftwareKeyStorageProvider ? CngProvider.MicrosoftSoftwareKeyStorageProvider : CngProvider.MicrosoftPlatformCryptoProvider;
            // A missing key makes Open throw, and the general catch below turns that into an empty
            // result.
            using var key = CngKey.Open(keyName, provider, CngKeyOpenOptions.MachineKey);

            var protectedData = Convert.FromBase64String(protectedDataBase64);
            var encryptedAesKeyData = Convert.FromBase64String(encryptedAesKeyDataBase64);
            var ivData = Convert.FromBase64String(ivDataBase64);
            using var rsa = new RSACng(key);
            var aesKey = rsa.Decrypt(encryptedAesKeyData, RSAEncryptionPadding.OaepSHA256);
            logger.LogDebug("Decrypted AES key");
            return DecryptData(protectedData, aesKey, ivData);
        }
        catch (FormatException fex)
        {
            logger.LogError(fex, "Invalid Base64 string provided for decryption");
            return string.Empty;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to decrypt AES key");
            return string.Empty;
        }
    }

    private static string DecryptData(byte[] protectedData, byte[] aesKey, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = aesKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        var plainData = decryptor.TransformFinalBlock(protectedData, 0, protectedData.Length);
        return Encoding.UTF8.GetString(plainData);
    }

    private static string ExtractValueFromJson(string plainString, string key)
    {
        var jsonNode = JsonNode.Parse(plainString);
        // Parse returns null for a literal JSON null, and it throws on malformed text.
        if (jsonNode == null) return string.Empty;

        // A key such as "Graph:Endpoint" first selects the "Graph" node, then its "Endpoint"
        // child, and a missing segment anywhere gives an empty result.
        var keyParts = key.Split(':');
        foreach (var part in keyParts)
        {
            var nextNode = jsonNode[part];
            if (nextNode == null) return string.Empty;
            jsonNode = nextNode;
        }

        // A string value yields its raw text, while an object or array yields its JSON text.
        return jsonNode.ToString();
    }

    private static CngKey GetOrCreateCngKey(bool useMicrosoftSoftwareKeyStorageProvider = false)
    {
        var keyStorageProvider = useMicrosoftSoftwareKeyStorageProvider ? CngProvider.MicrosoftSoftwareKeyStorageProvider : CngProvider.MicrosoftPlatformCryptoProvider;

        // The existing key is reused, so the same machine key can later unwrap the AES key that
        // was stored.
        if (CngKey.Exists(keyName, keyStorageProvider, CngKeyOpenOptions.MachineKey))
        {
            return CngKey.Open(keyName, keyStorageProvider, CngKeyOpenOptions.MachineKey);
        }

        // The new key is machine-scoped, non-exportable and limited to decryption, which RSACng
        // uses for both Encrypt and Decrypt here.
        var creationParams = new CngKeyCreationParameters
        {
            Provider = keyStorageProvider,
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Decryption
        };

        return CngKey.Create(CngAlgorithm.Rsa, keyName, creationParams);
    }
}
