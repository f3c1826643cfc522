/*
 * Event record carrying an immutable list of DeviceData, which defaults to the shared empty list
 * rather than null.
 */
using System.Collections.Immutable;

using LensControlService.Utilities;

namespace LensControlService.Events;

public record DevicesEnumerated : IEvent
{
    public IImmutableList<DeviceData> DevicesProperties { get; init; } =
        ImmutableList<DeviceData>.Empty;
}
