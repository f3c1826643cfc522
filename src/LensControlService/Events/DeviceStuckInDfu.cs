/*
 * Event naming, by id, a device reported as stuck in DFU.
 */
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DeviceStuckInDfu() : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
    }
}
