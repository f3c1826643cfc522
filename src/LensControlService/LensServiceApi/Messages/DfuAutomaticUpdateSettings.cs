/*
 * Record message holding automatic-update scheduling values as raw strings; the start and end are
 * fixed at creation.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages
{
    public record DfuAutomaticUpdateSettings : LensClientApiMessage
    {
        #region Init-only Properties
        public string StartTime { get; init; } = string.Empty;
        public string EndTime { get; init; } = string.Empty;
        #endregion // Init-only Properties

        #region Properties
        /// <summary>
        /// These two stay settable on an existing instance, unlike StartTime and EndTime.
        /// </summary>
        public string CheckInterval { get; set; } = string.Empty;
        public bool DisableMTRUpdate { get; set; } = false;
        #endregion // Properties
    }
}
