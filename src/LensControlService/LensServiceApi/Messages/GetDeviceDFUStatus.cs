/*
 * Message record carrying one DeviceId, which defaults to an empty string.
 */
namespace LensControlService.LensServiceApi.Messages;

public record GetDeviceDFUStatus : LensClientApiMessage
{
    public GetDeviceDFUStatus() { }

    public string DeviceId { get; init; } = string.Empty;
}
