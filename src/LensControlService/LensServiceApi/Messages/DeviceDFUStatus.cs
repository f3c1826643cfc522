/*
 * Immutable record message reporting a device's DFU version, warning statuses and release-note
 * address.
 */
using System;
using System.Collections.Immutable;
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages
{
    public record DeviceDFUStatus : LensClientApiMessage
    {
        #region Init-only Properties
        public string DeviceId { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        /// <summary>
        /// Declared as IImmutableList with no initializer, so it is null unless set, unlike the
        /// empty-string defaults.
        /// </summary>
        public IImmutableList<DFUWarning> Statuses { get; init; }
        public string ReleaseNoteUrl { get; init; } = string.Empty;
        #endregion // Init-only Properties
    }
}
