/*
 * Event record holding the DeviceData entries left by a list cleanup.
 */
using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Events;

public record DeviceListCleaned : IEvent
{
    /// <summary>
    /// Uses set, not init, so the list can be replaced after construction; it defaults to empty.
    /// </summary>
    public IImmutableList<DeviceData> DevicesProperties { get; set; } = [];
}
