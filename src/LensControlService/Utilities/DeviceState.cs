/*
 * Device states numbered from Offline at 0, so the default is Offline, not Unknown. The uppercase
 * CONNECTED and DISCONNECTED members are distinct from Connected and Disconnected.
 */
namespace LensControlService.Utilities;

public enum DeviceState
{
  Offline,
  Online,
  Initializing,
  Restricted,
  DfuMode,
  RestartingDfuMode,
  StuckDfuMode,
  Bricked,
  DfuBricked,
  PreparingForDFU,
  Unknown,
  Stale,
  Detached,
  Updating,
  Faulted,
  Connected,
  Disconnected,
  Error,
  // the device states Lens Cloud reports
  Disabled,
  CONNECTED,
  DISCONNECTED
}
