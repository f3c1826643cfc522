/*
 * Holds the setting name and compound values that the monitor service writes to a device to
 * subscribe it to system event notifications.
 */
using LensControlService.BraroRa;

namespace LensControlService.DeviceSettingsMonitor;

class SystemEvent
{
    internal const string SettingName = "System Event";

    internal static readonly IEnumerable<BusListSettingsValueCompound> Compoundsettings =
    [
        new() { Name = "Monitor", Value = "start", Type = "enum" },
        new() { Name = "Notification Id", Value = 600, Type = "int" },
    ];
}
