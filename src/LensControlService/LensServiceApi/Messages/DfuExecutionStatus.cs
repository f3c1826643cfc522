/*
 * Immutable record message reporting one DFU request's progress on a device, including download
 * state, sizes and any error code.
 */
using System;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages
{
    public record DfuExecutionStatus : LensClientApiMessage
    {
        #region Init-only Properties
        public Guid DfuRequestId { get; init; }
        public string DeviceId { get; init; } = string.Empty;
        /// <summary>
        /// With no values given, an instance reads as Scheduled, with download NotNeeded and
        /// version "Unavailable".
        /// </summary>
        public DfuStatus Status { get; init; } = DfuStatus.Scheduled;
        public string Progress { get; init; } = string.Empty;
        public int? ErrorCode { get; init; }
        public DownloadStatus FirmwareDownloadStatus { get; init; } = DownloadStatus.NotNeeded;
        public long? FirmwareSize { get; init; }
        public long? FirmwareDownloadedSize { get; init; }
        public string FirmwareVersion { get; init; } = "Unavailable";
        #endregion // Init-only Properties
    }
}
