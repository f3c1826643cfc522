/*
 * Event record reporting a device's peripheral lists before and after a change, keyed by device id
 * and MAC.
 */
using System.Collections.Generic;
using LensControlService.BraroRa;

namespace LensControlService.Events;

public record DeviceAttachedPeripheralsChanged : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string Mac { get; init; } = string.Empty;
    /// <summary>
    /// Both lists default to empty, so handlers can iterate without null checks.
    /// </summary>
    public List<DeviceAttachedPeripheral> NewDevices { get; init; } = new();
    public List<DeviceAttachedPeripheral> OldDevices { get; init; } = new();
};
