namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for when a device has been attached.
/// </summary>
public record DeviceAttached : LensClientApiMessage
{
    /// <summary>
    ///     The attached device.
    /// </summary>
    public Device Device { get; init; } = new();
}
