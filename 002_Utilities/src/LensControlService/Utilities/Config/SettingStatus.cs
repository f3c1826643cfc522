namespace LensControlService.Utilities
{
    public enum SettingStatus
    {
        DFUBatteryLowError,
        DFUCallInProgressError,
        DFUDeviceIncorrectState,
        DFUDeviceNotSupportedByAnyExecutor,
        DFUDeviceOffline,
        DFUOperationCancelled,
        DFUSingleEarbudError,
        DFUMultipleDevicesError,
        DFUDeviceShouldBeConnectedOnlyViaUSBCable,
        DFUInProgress,
        DFUFirmwareUpdateInProgressError,
        DFUCameraInUseError,
        DFUFirmwareVersionError,
        DisabledByParent,
        DeviceSettingsPolicy,
        UserIsInCall
    }
}
