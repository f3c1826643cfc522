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
  // cloud (issue 6): the device states Lens Cloud reports
  Detached,
  Disabled,
  CONNECTED,
  DISCONNECTED
}
