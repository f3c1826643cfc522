/*
 * Event carrying a single Setting read back, which must be given at construction.
 */
using LensControlService.BraroRa;

namespace LensControlService.Events;

public record MtrSettingValueRead : IEvent
{
    public required Setting Setting { get; init; }
}
