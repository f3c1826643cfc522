/*
 * Event announcing an available firmware version for a device and lens, plus its allowed postpone
 * count.
 */
using LensControlService.Events;

public record PostponableFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string LensDeviceId { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public int AllowUpdatePostponeTimes { get; init; } = 0;
}
