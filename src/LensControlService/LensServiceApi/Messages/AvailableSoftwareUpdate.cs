/*
 * Immutable record message naming a component, the version available for it, and its DFU warning
 * statuses.
 */
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages
{
    public record AvailableSoftwareUpdate : LensClientApiMessage
    {
        #region Init-only Properties
        /// <summary>
        /// Left null unless set; Statuses likewise has no initializer.
        /// </summary>
        public string AvailableVersion { get; init; }
        public string Component { get; init; } = string.Empty;
        public ImmutableList<DFUWarning> Statuses { get; init; }
        #endregion // Init-only Properties
    }
}
