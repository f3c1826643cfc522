/*
 * Update protocols numbered from Unknown at 0; TwoAbortWithoutReset is 1 and A39Bootloader is 2.
 */
namespace LensControlService.Utilities;

public enum DeviceDfuProtocol
{
  Unknown,
  TwoAbortWithoutReset, A39Bootloader,
  DfuGeneric,
  UsbDfuNormal,
  UsbDfuActive,
  DfuExclusiveMode,
  PolyBus,
  Genesys,
  Bladerunner,
  Bluetooth
}
