/*
 * Event carrying a read-only map from setting keys to their new app settings.
 */
using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.Events;

public record UpdateAppSettings : IEvent
{
    public required IReadOnlyDictionary<string, AppSetting> Settings { get; init; }
}
