/*
 * Event asking that a device be replugged, tied to a request Guid and the device id.
 */
using System;
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DeviceRequestedToBeReplugged() : IEvent
    {
        public Guid RequestId { get; init; }
        public string DeviceId { get; init; } = string.Empty;
    }
}
