/*
 * Immutable event record reporting a device's firmware-update status: its version, a list of
 * DFUWarning entries and a release note URL.
 */
using LensControlService.Utilities;
using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Events
{
    [AttSerializable]
    public record DeviceDFUStatusResponse() : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        /// <summary>
        /// Starts as an empty list when not set.
        /// </summary>
        public IImmutableList<DFUWarning> Statuses { get; init; } = [];
        public string ReleaseNoteUrl { get; init; } = string.Empty;
    }
}
