/*
 * Event record for a device's firmware update request: strings default to empty and the version
 * list to a new empty list.
 */
namespace LensControlService.Events
{
    public record FirmwareUpdateRequestChanged : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string ArchiveUrl { get; init; } = string.Empty;
        public List<string> SteppedVersionsList { get; init; } = [];
        /// <summary>
        /// This flag is held as text rather than a bool.
        /// </summary>
        public string IsExplicitTarget { get; init; } = string.Empty;
    }
}
