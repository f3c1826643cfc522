/*
 * Message carrying the service version and product name, an encryption flag that defaults to off,
 * and an optional public key.
 */
namespace LensControlService.LensServiceApi.Messages;
public record ClientRegistered : LensClientApiMessage
{
    public string ServiceVersion { get; init; } = string.Empty;
    public string ServiceProductName { get; init; } = string.Empty;
    public bool UseEncryption { get; init; } = false;
    public string? PublicKey { get; init; } = null;
}
