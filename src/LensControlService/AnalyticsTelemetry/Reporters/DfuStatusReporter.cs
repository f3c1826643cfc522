/*
 * Tracks one lens device's DFU progress and decides which status changes become analytics reports.
 * Each matching event is merged into an immutable status body, and then the scheduling status
 * picks whether to report. Scheduled, succeeded and failed always report; executing reports once
 * per cycle and only once an archive file name is known; not-needed and canceled never report.
 * Device updates only refresh the firmware version held in the body.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;

namespace LensControlService.AnalyticsTelemetry.Reporters
{
    public class DfuStatusReporter : IDfuStatusReporter
    {
        private readonly IFileSystem secureFileSystem;
        private readonly ILogger<DfuStatusReporter> logger;
        private string EventType { get; } = "DeviceEvent.DfuStatus";
        private string DeviceId { get; init; }
        private string Pid { get; init; }
        /// <summary>
        /// Set when an executing report goes out, and cleared by succeeded, failed, not-needed or
        /// canceled. Repeated executing events in one cycle therefore report only once.
        /// </summary>
        private bool ExecutingReported { get; set; }
        private string DeviceVersion { get; set; }
        /// <summary>
        /// Replaced through with-expressions on each event or device update rather than changed in
        /// place. It is the payload handed out in every report.
        /// </summary>
        private DfuStatusBody DfuBody { get; set; }

        public DfuStatusReporter(DeviceData deviceData,
            IFileSystem secureFileSystem,
            ILogger<DfuStatusReporter> logger)
        {
            this.secureFileSystem = secureFileSystem;
            this.logger = logger;

            DeviceId = deviceData.LensDeviceId;
            Pid = deviceData.Pid;
            DeviceVersion = deviceData.FirmwareVersion;
            // Must come after the three assignments above, because NewDfuState copies DeviceId,
            // Pid and DeviceVersion into the body.
            DfuBody = NewDfuState();
        }

        public IDfuStatusReporter OnDeviceUpdate(DeviceData deviceData)
        {
            DeviceVersion = deviceData.FirmwareVersion;
            DfuBody = DfuBody with { LastVersion = DeviceVersion };
            return this;
        }

        public bool CanReportOnEvent(DfuStatusChanged dfuStatusChanged, out LensAnalyticsReport? body)
        {
            if (dfuStatusChanged.LensDeviceId != DeviceId)
            {
                // event is not for this particular device
                body = null;
                return false;
            }
            
            bool shouldReport = false;

            // take in any other data
            DfuBody = UpdateStatus(dfuStatusChanged);
            
            // DFU workflow
            switch (dfuStatusChanged.ScheduleStatus)
            {
                case DfuStatus.Scheduled:
                    logger.LogInformation("Reporting DFU scheduled to cloud for lens device {deviceID}", DeviceId);
                    shouldReport = true;
                    break;
                case DfuStatus.Executing:
                    // An executing event that arrives before any archive name is known does not
                    // report and leaves the flag clear. A later executing event that carries the
                    // file can then still report.
                    if (!ExecutingReported && !string.IsNullOrWhiteSpace(DfuBody.ArchiveFile))
                    {
                        ExecutingReported = true;
                        logger.LogInformation("Reporting DFU execution started to cloud for lens device {deviceID} with file {archiveFile}",
                            DeviceId, DfuBody.ArchiveFile);
                        shouldReport = true;
                    }
                    break;
                case DfuStatus.Succeeded:
                case DfuStatus.Failed:
                    logger.LogInformation("Reporting DFU execution completed to cloud for lens device {deviceID} with final status {status}", 
                        DeviceId, dfuStatusChanged.ScheduleStatus.ToString());
                    ExecutingReported = false;
                    shouldReport = true;
                    break;
                case DfuStatus.NotNeeded:
                case DfuStatus.Canceled:
                    // don't report
                    ExecutingReported = false;
                    shouldReport = false;
                    break;
            }

            // A status not listed in the switch leaves shouldReport false, so nothing is reported
            // for it.
            body = shouldReport ? GetReport() : null;
            return shouldReport;
        }
        private DfuStatusBody UpdateStatus(DfuStatusChanged dfuStatusChanged)
        {
            DfuStatusBody body;
            // A scheduled event begins a new cycle. The body is rebuilt from scratch, which clears
            // the archive file, progress and failure reason from any earlier cycle.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Scheduled)
            {
                body = InitialDfuStatus(dfuStatusChanged);
            } 
            else
            {
                // Every other status copies the previous body and overwrites each listed field. A
                // failure reason or progress from an earlier event is therefore replaced by
                // whatever this event yields.
                body = DfuBody with
                {
                    DfuStatus = dfuStatusChanged.ScheduleStatus,
                    DownloadStatus = dfuStatusChanged.DfuFileDownloadStatus,
                    DfuPercentComplete = GetDfuPercentComplete(dfuStatusChanged),
                    DownloadPercentComplete = GetDownloadPercentComplete(dfuStatusChanged),
                    ArchiveFile = GetArchiveFileName(dfuStatusChanged),
                    FailureReason = GetDfuFailureReason(dfuStatusChanged),
                };
            }

            return body;
        }
        private LensAnalyticsReport GetReport()
        {
            return new LensAnalyticsReport
            {
                EventType = EventType,
                DeviceId = DeviceId,
                EventData = DfuBody
            };
        }

        private DfuStatusBody NewDfuState()
        {
            return new DfuStatusBody
            {
                DeviceID = DeviceId,
                DfuStatus = DfuStatus.NotNeeded,
                DownloadStatus = DownloadStatus.Pending,
                Pid = Pid,
                LastVersion = DeviceVersion
            };
        }

        private DfuStatusBody InitialDfuStatus(DfuStatusChanged dfuStatusChanged)
        {
            logger.LogInformation("Initializing DFU status for file {deviceId}", DeviceId);
            return NewDfuState() with
            {
                DfuStatus = dfuStatusChanged.ScheduleStatus,
                DownloadStatus = dfuStatusChanged.DfuFileDownloadStatus
            };
        }

        private string? GetArchiveFileName(DfuStatusChanged dfuStatusChanged)
        {
            // The first non-blank archive name in a cycle sticks. Later names and blank inputs
            // keep the stored value, and only a newly seen path is reduced to its file name.
            if (!string.IsNullOrWhiteSpace(DfuBody.ArchiveFile) ||
                string.IsNullOrWhiteSpace(dfuStatusChanged.ArchiveFile))
            {
                return DfuBody.ArchiveFile;
            }
            else
            {
                return secureFileSystem.GetFileName(dfuStatusChanged.ArchiveFile);
            }
        }

        private string? GetDfuPercentComplete(DfuStatusChanged dfuStatusChanged)
        {
            // Example: a failed event reporting progress "100" keeps the earlier value, say "80",
            // so the report shows where the update stopped. A succeeded event always reports
            // "100", whatever its progress says.
            if (dfuStatusChanged.Progress == "100" && dfuStatusChanged.ScheduleStatus == DfuStatus.Failed)
            {
                // only value that can be 100% and failed is install
                return DfuBody.DfuPercentComplete;
            }
            else if (dfuStatusChanged.ScheduleStatus == DfuStatus.Succeeded)
            {
                return "100";
            }
            else
            {
                return dfuStatusChanged.Progress;
            }
        }

        private string? GetDownloadPercentComplete(DfuStatusChanged dfuStatusChanged)
        {
            // Both byte counts must be present. If either one is null, the previous download
            // percentage is kept.
            if (dfuStatusChanged.DfuFileDownloadProgressTotal is not long total || 
                dfuStatusChanged.DfuFileDownloadProgressReceived is not long received)
            {
                return DfuBody.DownloadPercentComplete;
            }

            // Example: 512 of 2048 bytes gives 25, and 1 of 8 gives 12.5, which Math.Round's
            // default to-even rounding makes 12. A zero total gives 0 instead of dividing by zero.
            double percent = total != 0 ? Math.Round(received * 100.0 / total) : 0;
            // A failed download that reports 100 percent keeps the earlier percentage, mirroring
            // the failed-install case above.
            if (percent == 100 && dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Failed)
            {
                return DfuBody.DownloadPercentComplete;
            }
            else
            {
                return percent.ToString();
            }
        }

        private static string GetDfuFailureReason(DfuStatusChanged dfuStatusChanged)
        {
            // Only failures carry a reason. A failed-to-start status wins over an in-process one,
            // and with neither present the reason is empty.
            if (dfuStatusChanged.ScheduleStatus == DfuStatus.Failed || 
                dfuStatusChanged.DfuFileDownloadStatus == DownloadStatus.Failed)
            {
                if (dfuStatusChanged.FailedToStartStatus != null)
                {
                    return dfuStatusChanged.FailedToStartStatus?.ToString() ?? string.Empty;
                }
                else if (dfuStatusChanged.DfuFailedInProcessStatus != null)
                {
                    return dfuStatusChanged.DfuFailedInProcessStatus?.ToString() ?? string.Empty;
                }
            }
            return string.Empty;
        }
    }
    
    /// <summary>
    /// The payload of each DFU report. Percentages are held as whole-number strings that start at
    /// "0".
    /// </summary>
    public record DfuStatusBody
    {
        public required string DeviceID { get; init; }
        public required DfuStatus DfuStatus { get; init; }
        public required DownloadStatus DownloadStatus { get; init; }
        public string Pid { get; init; } = string.Empty;
        public string ArchiveFile { get; init; } = string.Empty;
        public string DfuPercentComplete { get; init; } = "0";
        public string DownloadPercentComplete { get; init; } = "0";
        public string LastVersion { get; init; } = string.Empty;
        public string FailureReason { get; init; } = string.Empty;
    }
}
