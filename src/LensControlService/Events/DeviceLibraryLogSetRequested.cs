/*
 * Asks to set the device library log path and level; both properties are init-only.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events
{
    public class DeviceLibrarySetLogRequested : IEvent
    {
        public string Path { get; init; } = string.Empty;
        public int LogLevel { get; init; }
    }
}
