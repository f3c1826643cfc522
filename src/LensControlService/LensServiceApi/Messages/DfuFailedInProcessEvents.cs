namespace LensControlService.LensServiceApi.Messages
{


    /// <summary>
    /// The DfuFailedInProcess events are passed as the result field of
    /// <see cref="LensServiceApi.Messages.DeviceStatus"/>
    /// messages to report the outcome of the DFU process for a particular device
    /// </summary>
    public enum DfuFailedInProcessEvents
    {



        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_check checking - when firmware is erasing VM and public
        /// setting. This is also when CHECK_UPGRADE_FILE_INCOMPATIBLE_PRODUCT_ID
        /// check is performed ( depends on firmware version )
        /// </summary>
        DfuphCheck,

        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_prepare firmware upgrading phase.
        /// </summary>
        DfuphPrepare,

        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_check transferring blocks of data.
        /// </summary>
        DfuphTransfer,

        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_check wrap up.
        /// </summary>
        DfuphWrapup,

        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_check verifying replugged device.
        /// </summary>
        DfuphVerify,

        /// <summary>
        /// DFU failed type Dfu phase when class DFUFIrwareFilePlatform is doing
        /// Dfu_ph_check unplug/replug wait.
        /// </summary>
        DfuphReplug,



        /// <summary>
        /// DFU failed because CSR version check failed.
        /// </summary>
        DfuCSRVersionCheck,

        /// <summary>
        /// DFU failed for a reason the executor does not name (its exit code tells).
        /// </summary>
        Other
    }





}
