using LensControlService.LensServiceApi.Messages;
using System;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents a change in the status of a software update execution for a specific component.
/// </summary>
public record SoftwareUpdateExecutionStatusChanged : IEvent
{
    /// <summary>
    /// Gets the name of the component whose software update status has changed.
    /// </summary>
    public string Component { get; init; } = String.Empty;

    /// <summary>
    /// Gets the current status of the software update process for the specified component.
    /// </summary>
    public SoftwareUpdateStatus Status { get; init; }

    /// <summary>
    /// Gets the reason for a software update error, if one occurred.
    /// </summary>
    public SoftwareUpdateErrorReason? SoftwareUpdateErrorReason { get; set; }

    /// <summary>
    /// Gets the total size of the software update download in bytes, if available.
    /// </summary>
    public long? DownloadTotalSize { get; set; }

    /// <summary>
    /// Gets the number of bytes downloaded so far during the software update process.
    /// </summary>
    public long? DownloadProgress { get; set; }
}
