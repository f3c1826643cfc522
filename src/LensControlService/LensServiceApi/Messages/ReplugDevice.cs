/*
 * Message record pairing a RequestId Guid with a DeviceId string.
 */
namespace LensControlService.LensServiceApi.Messages;

public record ReplugDevice : LensClientApiMessage
{
    public Guid RequestId { get; init; }
    /// <summary>
    /// Empty, not null, when not supplied.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    //parameterless constructor for serializers
    public ReplugDevice() { }
}
