namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for when a device has been detached.
/// </summary>
public record DeviceDetached: LensClientApiMessage
{
    /// <summary>
    ///     The ID of the detached device.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}
