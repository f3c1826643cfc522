/*
 * Event record of an update's state: both flags default to false and Version to empty.
 */
namespace LensControlService.Events
{
    public record LensDesktopUpdateStatusEvent : IEvent
    {
        public bool UpdateInProgress { get; init; }
        public string Version { get; init; } = string.Empty;
        public bool Success { get; init; }
    }
}
