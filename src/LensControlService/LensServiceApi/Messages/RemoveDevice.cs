namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for removing a device
/// </summary>
public record RemoveDevice: LensClientApiMessage
{
    /// <summary>
    ///     The device to remove.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}
