/*
 * Carries the state of one device's stepped firmware update, and the constructor gives the id,
 * status and version list non-null starting values.
 */
namespace LensControlService.DfuExecution;

using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;

public record SteppedDfuExecutionState
{
    public string DeviceId { get; init; }
    public DfuStatusChanged DFUStatus { get; init; }

    public DfuExecutionType DfuType { get; init; }

    public bool IsLanguageUpdate { get; init; }

    public List<string> SteppedVersionsList { get; init; }

    public SteppedDfuExecutionState()
    {
        this.DeviceId = string.Empty;
        this.DFUStatus = new DfuStatusChanged();
        this.SteppedVersionsList = new List<string>();
    }
}
