/*
 * Event record holding a component's available and current versions, plus DFUWarning statuses;
 * both version strings default to empty.
 */
using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.Events
{
    public record NewestSoftwareVersionRetrieved : IEvent
    {
        public string AvailableVersion { get; init; } = string.Empty;
        public string CurrentVersion { get; init; } = string.Empty;
        public string Component { get; init; } = string.Empty;
        /// <summary>
        /// Starts as an empty immutable list rather than null.
        /// </summary>
        public ImmutableList<DFUWarning> Statuses { get; init; } = [];
    }
}
