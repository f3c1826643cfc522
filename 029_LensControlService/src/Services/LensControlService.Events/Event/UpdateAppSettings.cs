using System.Collections.Generic;

namespace LensControlService.Events;

public record UpdateAppSettings : IEvent
{
    public required IReadOnlyDictionary<string, AppSetting> Settings { get; init; }
}
