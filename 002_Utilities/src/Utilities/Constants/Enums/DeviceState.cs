namespace LensControlService.Utilities;

public enum DeviceState
{
  Offline,
  Unknown, Updating, Detached,
  Online,
  Initializing,
  Restricted,
  DfuMode,
  RestartingDfuMode,
  StuckDfuMode,
  Bricked,
  DfuBricked,
  PreparingForDFU
}
