/*
 * Encrypts a string with a fresh AES-256-GCM key and nonce per message, wraps that key with RSA,
 * and Base64-encodes all four parts. Decrypt reverses this: it checks each field is present,
 * decodes them, unwraps the AES key, then authenticates and decrypts the data.
 */
using System.Security.Cryptography;

namespace LensControlService.LensServiceApi.Encryption;

public static class EncryptionService
{
	public static EncryptedMessage Encrypt(string message, RSA rsa)
	{
		if (string.IsNullOrEmpty(message))
			throw new ArgumentException("Message cannot be null or empty", nameof(message));

		var aesKey = EncryptionHelper.GenerateAesKey();
		var aesNonce = EncryptionHelper.GenerateAesNonce();
		var aesTag = EncryptionHelper.AllocateAesTagBuffer();
		var encryptedMessage = EncryptionHelper.EncryptDataWithAesGcm(message, aesKey, aesNonce, aesTag);
		// Only the 32-byte AES key goes through RSA, so message length is not bound by RSA's size
		// limit.
		var encryptedAesKey = EncryptionHelper.EncryptDataWithRsa(aesKey, rsa);

		return new EncryptedMessage
		{
			D = new EncryptedMessageData
			{
				Data = Convert.ToBase64String(encryptedMessage),
				Key = Convert.ToBase64String(encryptedAesKey),
				Nonce = Convert.ToBase64String(aesNonce),
				Tag = Convert.ToBase64String(aesTag)
			}
		};
	}

	public static string Decrypt(EncryptedMessage encryptedMessage, RSA rsa)
	{
		if (string.IsNullOrEmpty(encryptedMessage.D.Data))
			throw new ArgumentException("Data cannot be null or empty");

		if (string.IsNullOrEmpty(encryptedMessage.D.Key))
			throw new ArgumentException("Key cannot be null or empty");

		if (string.IsNullOrEmpty(encryptedMessage.D.Nonce))
			throw new ArgumentException("Nonce cannot be null or empty");

		if (string.IsNullOrEmpty(encryptedMessage.D.Tag))
			throw new ArgumentException("Tag cannot be null or empty");

		// Malformed Base64 makes Convert.FromBase64String throw a FormatException.
		var encryptedData = Convert.FromBase64String(encryptedMessage.D.Data);
		var encryptedKey = Convert.FromBase64String(encryptedMessage.D.Key);
		var nonce = Convert.FromBase64String(encryptedMessage.D.Nonce);
		var tag = Convert.FromBase64String(encryptedMessage.D.Tag);

		// Fails with a CryptographicException if rsa does not hold the private key matching the
		// one used to wrap.
		var aesKey = EncryptionHelper.DecryptDataWithRsa(encryptedKey, rsa);
		var decryptedString = EncryptionHelper.DecryptDataWithAesGcm(encryptedData, aesKey, nonce, tag);

		return decryptedString;
	}
}
