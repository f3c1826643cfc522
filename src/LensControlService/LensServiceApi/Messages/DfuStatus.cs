namespace LensControlService.LensServiceApi.Messages
{

    /// <summary>
    /// Status of DFU for each device.
    /// </summary>
    public enum DfuStatus
    {

        /// <summary>
        /// DFU has not been invoked since the PC has been started (may not even have been tried).  The device is not set
        /// to be updated - <see cref="Device.IsSelectedForDfu"/>.  If a new
        /// <see cref="StartDfu"/> message is received with a given device set as <see cref="Device.IsSelectedForDfu"/>
        /// then some DFU activity will occur on that device.
        /// If the device subsequently reports a <see cref="DeviceStatus"/> with <see cref="Device.FirmwareStatus.NotNeeded"/>
        /// then it might have been updated by handset or headset in some cases (see comment on
        /// <see cref="Device.IsSelectedForDfu"/>).
        /// </summary>
        NotNeeded,


        /// <summary>
        /// DFU is scheduled on this device, may be waiting on another device.  Must still call one of the
        /// <see cref="LensClientApi"/> (JsonMessageClient or API wrapper) StartDfu methods
        /// </summary>
        Scheduled,

        /// <summary>
        /// Will reboot in boot mode if attempted.
        /// </summary>
        PreparingDevice,

        /// <summary>
        /// DFU is in progress.
        /// </summary>
        Executing,

        /// <summary>
        /// DFU has successfully completed on this device.
        /// </summary>
        Succeeded,

        /// <summary>
        /// Failed to complete DFU on device.  Details might be provided in as
        /// <see cref="Result.Details"/>
        /// </summary>
        Failed,

        /// <summary>
        /// DFU was canceled.
        /// </summary>
        Canceled,

        // the final state that Lens Cloud reports
        Executed
    }
}
