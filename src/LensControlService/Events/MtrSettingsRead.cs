/*
 * Event carrying a required immutable list of Setting values that were read together.
 */
using System.Collections.Immutable;

using LensControlService.BraroRa;

namespace LensControlService.Events;

public record MtrSettingsRead : IEvent
{
    public required IImmutableList<Setting> Settings { get; init; }
}
