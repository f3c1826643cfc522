/*
 * Message record carrying a component's update status, an optional error reason and download
 * sizes.
 */
namespace LensControlService.LensServiceApi.Messages;

public record SoftwareUpdateExecutionStatus : LensClientApiMessage
{
    //do not use outside of application
    public SoftwareUpdateExecutionStatus(){}

    public string Component { get; init; } = string.Empty;
    public SoftwareUpdateStatus Status { get; init; }
    public SoftwareUpdateErrorReason? SoftwareUpdateErrorReason { get; set; }
    /// <summary>
    /// Both sizes stay null when unset and can be changed after construction, unlike Component and
    /// Status.
    /// </summary>
    public long? SoftwareTotalSize { get; set; }
    public long? SoftwareDownloadedSize { get; set; }
}
