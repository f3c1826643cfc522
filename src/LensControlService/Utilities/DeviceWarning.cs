/*
 * Warnings and errors attached to a firmware update, numbered implicitly from
 * AvailableFirmwareVersionLower at 0. They cover version comparisons, blocking conditions such as
 * low battery or an active call, and the cloud-read statuses at the end. Reordering any member
 * changes the values of all those that follow it.
 */
namespace LensControlService.Utilities;

public enum DFUWarning
{
  AvailableFirmwareVersionLower,
  AvailableFirmwareVersionEqual,
  AvailableFirmwareVersionHigher,
  FirmwareArchiveNotFoundError,
  DeviceOffline,
  Postponed,
  CanPostpone,
  PolicyFirmwareRequirement,
  LocalProductCatalogSource,
  DeviceIncorrectState,
  DFUInProgress,
  SingleEarbudError,
  BatteryLowError,
  DeviceNotSupportedByAnyExecutor,
  FirmwareUpdateInProgressError,
  FirmwareVersionError,
  CallInProgressError,
  CallStatusUnknown,
  CameraInUseError,
  OperationCancelled,
  DeviceShouldBeConnectedOnlyViaUSBCable,
  MultipleDevicesError,
  Error,
DfuPending,
  // the DFU statuses Lens Cloud reads for a newer firmware
  NewestConcurrent,
  VersionTooOld,
  VersionNotAvailable
}
