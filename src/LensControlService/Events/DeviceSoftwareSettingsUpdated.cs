/*
 * Event carrying a device's updated software settings, with the postpone allowance held as text.
 */
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DeviceSoftwareSettingsUpdated() : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string AllowUpdatePostponeTimes { get; init; } = string.Empty;
    }
}
