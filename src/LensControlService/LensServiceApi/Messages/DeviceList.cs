namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for a list of devices.
/// </summary>
public record DeviceList : LensClientApiMessage
{
    /// <summary>
    ///     The list of devices.
    /// </summary>
    public List<Device> Devices { get; init; } = new();
}
