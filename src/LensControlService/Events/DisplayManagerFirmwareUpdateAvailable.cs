/*
 * Event record announcing a firmware version available for a display manager device.
 */
namespace LensControlService.Events;
public record DisplayManagerFirmwareUpdateAvailable : IEvent
{
    public string DeviceId { get; init; } = string.Empty;

    public string FirmwareVersion { get; init; } = string.Empty;
}
