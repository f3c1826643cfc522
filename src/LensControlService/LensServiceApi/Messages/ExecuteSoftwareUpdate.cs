/*
 * Immutable record message requesting that a component be updated to a target version; both values
 * default to empty strings.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages
{
    public record ExecuteSoftwareUpdate : LensClientApiMessage
    {
        #region Init-only Properties
        public string Component { get; init; } = string.Empty;
        public string TargetVersion { get; init; } = string.Empty;
        #endregion // Init-only Properties
    }
}
