/*
 * Supplies hybrid-encryption primitives: random 32-byte AES keys and 12-byte nonces, AES-GCM over
 * UTF-8 text, and RSA-OAEP with SHA-256 for wrapping keys. Each AES call builds and disposes its
 * own AesGcm, so no cipher state is shared.
 */
using System.Security.Cryptography;

namespace LensControlService.LensServiceApi.Encryption;

public static class EncryptionHelper
{
	/// <summary>
	/// Largest tag size AesGcm supports, 16 bytes; it sizes the buffer that encryption fills.
	/// </summary>
	private static readonly int aesTagSizeInBytes = AesGcm.TagByteSizes.MaxSize;

	private const int AesKeySizeInBytes = 256 / 8;
	private const int AesNonceSizeInBytes = 96 / 8;

	public static byte[] GenerateAesKey() =>
		RandomNumberGenerator.GetBytes(AesKeySizeInBytes);

	public static byte[] GenerateAesNonce() =>
		RandomNumberGenerator.GetBytes(AesNonceSizeInBytes);

	public static byte[] AllocateAesTagBuffer() =>
		new byte[aesTagSizeInBytes];

	public static byte[] EncryptDataWithAesGcm(
		string data,
		ReadOnlySpan<byte> key,
		ReadOnlySpan<byte> nonce,
		Span<byte> tag)
	{
		using var aesGcm = CreateAesGcm(key, tag.Length);
		var plaintextBytes = System.Text.Encoding.UTF8.GetBytes(data);
		var ciphertext = new byte[plaintextBytes.Length];

		// GCM yields ciphertext as long as the plaintext and writes the authentication tag into
		// the caller's buffer, which decryption needs.
		aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);

		return ciphertext;
	}

	public static string DecryptDataWithAesGcm(
		Span<byte> encryptedData,
		ReadOnlySpan<byte> key,
		ReadOnlySpan<byte> nonce,
		ReadOnlySpan<byte> tag)
	{
		using var aesGcm = CreateAesGcm(key, tag.Length);
		var plaintext = new byte[encryptedData.Length];

		// Throws a CryptographicException if the tag does not match key, nonce and ciphertext, so
		// altered data is rejected rather than returned.
		aesGcm.Decrypt(nonce, encryptedData, tag, plaintext);

		return System.Text.Encoding.UTF8.GetString(plaintext);
	}

	private static AesGcm CreateAesGcm(ReadOnlySpan<byte> key, int aesTagSizeInBytes)
	{
		// A wrongly sized key, such as one unwrapped with the wrong RSA key, fails here before any
		// cipher is built.
		if (key.Length != EncryptionHelper.AesKeySizeInBytes)
			throw new ArgumentException($"Key must be {EncryptionHelper.AesKeySizeInBytes} bytes long.", nameof(key));

		var aesGcm = new AesGcm(key, aesTagSizeInBytes);
		return aesGcm;
	}

	public static byte[] EncryptDataWithRsa(ReadOnlySpan<byte> data, RSA rsa) =>
		rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);

	public static byte[] DecryptDataWithRsa(ReadOnlySpan<byte> data, RSA rsa) =>
		rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA256);
}
