/*
 * Immutable record giving a retrieved device library log's path and integer level.
 */
using LensControlService.Interfaces;

namespace LensControlService.Events;

public record DeviceLibraryLogRetrieved : IEvent
{
    public string Path { get; init; } = string.Empty;
    public int LogLevel { get; init; }
}
