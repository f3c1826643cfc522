/*
 * Holds one hybrid-encrypted payload as four Base64 strings: ciphertext, RSA-wrapped AES key,
 * nonce and GCM tag.
 */
namespace LensControlService.LensServiceApi.Encryption;

public record EncryptedMessageData
{
	public required string Data { get; init; }
	public required string Key { get; init; }
	public required string Nonce { get; init; }
	public required string Tag { get; init; }
}

public record EncryptedMessage
{
	public required EncryptedMessageData D { get; init; }
}
