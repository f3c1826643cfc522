namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for when a device has been updated.
/// </summary>
public record DeviceUpdated : DeviceAttached;
