/*
 * Has the same fields as DfuAutomaticUpdateSettingsChangeRequested: times and interval stay
 * strings, and the MTR flag defaults to false.
 */
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DfuAutomaticUpdateSettingsChanged() : IEvent
    {
        public string StartTime { get; init; } = string.Empty;
        public string EndTime { get; init; } = string.Empty;
        public string CheckInterval { get; init; } = string.Empty;

        public bool DisableMTRUpdate { get; init; }
    }
}
