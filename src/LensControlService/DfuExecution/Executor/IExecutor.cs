/*
 * Contract for running one DFU request and reporting progress and replug requests through events.
 */
namespace LensControlService.DfuExecution.Executor;

public interface IExecutor
{
    event ProgressChangedHandler? ProgressChanged;
    event ReplugDeviceStateHandler? ReplugDeviceState;
    Task<int> ProcessAsync(DfuData dfuData);
}

/// <summary>
/// The update argument carries the completion percentage as text, e.g. "42".
/// </summary>
public delegate void ProgressChangedHandler(Guid dfuRequestId, string deviceSerialNumber, string update);
