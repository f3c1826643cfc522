namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message to reboot a device.
/// </summary>
public record RebootDevice: LensClientApiMessage
{
    /// <summary>
    ///     The ID of the device to reboot.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
}
