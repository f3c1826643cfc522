/*
 * Event record reporting a display manager firmware update's outcome; each instance gets a fresh
 * random Id.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;
public record DisplayManagerFirmwareUpdateStatus : IEvent
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// State is the only settable property, so it can change after the record is created.
    /// </summary>
    public DeviceDFUState State { get; set; } = DeviceDFUState.Unknown;

    public string FirmwareVersion { get; init; } = string.Empty;

    public bool Success { get; init; }
}
