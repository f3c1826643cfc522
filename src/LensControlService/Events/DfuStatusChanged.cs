/*
 * Init-only event record reporting a firmware update request's state for one device: scheduling
 * and file download status, optional failure reasons, download byte counts, a progress string and
 * the firmware version.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;
public record DfuStatusChanged : IEvent
{
    public Guid DfuRequestId { get; init; }

    public string DeviceSn { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Unless the publisher sets them, a new event reads as scheduled, with its download pending.
    /// </summary>
    public DfuStatus ScheduleStatus { get; init; } = DfuStatus.Scheduled;

    public DownloadStatus DfuFileDownloadStatus { get; init; } = DownloadStatus.Pending;

    public DfuFailedToStartEvents? FailedToStartStatus { get; init; }

    public DfuFailedInProcessEvents? DfuFailedInProcessStatus { get; init; }

    public long? DfuFileDownloadProgressTotal { get; init; }

    public long? DfuFileDownloadProgressReceived { get; init; }

    /// <summary>
    /// Progress is text, not a number; a new event reports "0" and firmware "Unavailable".
    /// </summary>
    public string Progress { get; init; } = "0";

    public string FirmwareVersion { get; init; } = "Unavailable";

    public int? ExecutorReturn { get; init; }

    public string? ArchiveFile { get; init; }

    public string Pid { get; init; }

    public string LensProductId { get; init; }

    public string LensDeviceId { get; init; }

    public List<string> SteppedVersionsList { get; init; } = [];
}
