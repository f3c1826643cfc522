/*
 * Event object reporting a device refreshed from the product catalog, with its firmware-match
 * flag.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// This is a class, not a record, so equality compares references rather than values.
/// </summary>
public class DeviceUpdatedFromProductCatalog : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public string FirmwareVersion { get; init; } = string.Empty;
    public bool DidMatchFirmwareVersionToCloud { get; init; }
    public DeviceData DeviceData { get; init; } = new();
}
