using LensControlService.Events;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

/// <summary>
/// A DFU request on its way through the scheduler and the executor: the request, the device it updates,
/// its last published status, and what the executor is started with.
/// </summary>
public class DfuData
{
    public ScheduleDfuRequested Request { get; set; } = new();

    public DeviceData DeviceData { get; init; } = new();

    public DfuStatusChanged StatusChange { get; set; } = new();

    public string LanguageId { get; init; } = string.Empty;

    /// <summary>
    /// A new token source is created for each instance unless one is supplied at initialization, so
    /// cancelling it reaches only holders of this source.
    /// </summary>
    public CancellationTokenSource Cancellation { get; init; } = new();

    public string FirmwarePath { get; set; } = string.Empty;

    public string ExecutorPath { get; init; } = string.Empty;

    public bool RecoveryMode { get; init; }
}
