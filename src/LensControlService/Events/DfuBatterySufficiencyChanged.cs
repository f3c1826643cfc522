/*
 * Event stating whether a device's battery is sufficient for DFU; Sufficient defaults to false.
 */
using LensControlService.Utilities;

namespace LensControlService.Events
{
  [AttSerializable]
  public record DfuBatterySufficiencyChanged() : IEvent
  {
    public string DeviceId { get; init; } = string.Empty;
    public bool Sufficient { get; init; }
  }
}
