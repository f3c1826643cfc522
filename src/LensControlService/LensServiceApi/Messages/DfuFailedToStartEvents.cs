namespace LensControlService.LensServiceApi.Messages
{


    /// <summary>
    /// The DfuFailedToStart events are passed as the result field of
    /// <see cref="LensServiceApi.Messages.StartDfu"/>
    /// messages to report that the process of starting DFU has failed,
    /// and to record the reasons for failure.
    /// </summary>
    public enum DfuFailedToStartEvents
    {


        /// <summary>
        /// DFU is in a Pending state
        /// </summary>
        DfuPending = -1,

        /// <summary>
        /// DFU is in progress
        /// </summary>
        DfuInProgress = 0,





        /// <summary>
        /// More devices than expected (1) attached for DFU
        /// </summary>
        DfuMoreThanOneDeviceAttached = 1,

        /// <summary>
        /// No such device is attached for DFU
        /// </summary>
        DfuNoSuchDevice = 2,

        /// <summary>
        /// Peripheral device such as a headset is attached for DFU, and DFU may be delayed until it is removed.
        /// </summary>
        DfuPeripheralDevice = 3,

        /// <summary>
        /// Device type currently not supported for Dfu (e.g. Pro Connect dongle).
        /// </summary>
        DfuNotSupported = 4,

        /// <summary>
        /// Battery of device is low, must be recharged before allowing DFU
        /// </summary>
        DfuHslowBattery = 5,

        /// <summary>
        /// Hs dis not found
        /// </summary>
        DfuHsNotFound = 6,

        /// <summary>
        /// Hs type incorrect
        /// </summary>
        DfuNohsType = 7,

        /// <summary>
        /// No voice prompt
        /// </summary>
        DfuNoVoicePromptLanguage = 8,

        /// <summary>
        /// Internal error
        /// </summary>
        DfuInternalError = 9,

        /// <summary>
        /// Failed to start DFU
        /// </summary>
        DfuFailedToStart = 10,

        /// <summary>
        /// DFU started successfully
        /// </summary>
        DfuStartedOk = 11,

        /// <summary>
        /// DFU has no devices attached to be updated
        /// </summary>
        DfuNodevicesAttached = 12,

        /// <summary>
        /// DFU is up to date already
        /// </summary>
        DfuUptoDate = 13,

        /// <summary>
        /// Host (PC/MAC) OS version is not supported for FW upgrade
        /// </summary>
        DfuOsNotSupported = 14,

        /// <summary>
        /// FW update failure due to incomplete firmware archive
        /// </summary>
        DfuIncompleteFirmwareArchive = 15,

        /// <summary>
        /// The rules file attempts to delete something not allowed
        /// </summary>
        DfuInvalidRulesFile = 16,

        /// <summary>
        /// FW update failure due to invalid firmware archive
        /// </summary>
        DfuInvalidFirmwareArchive = 17,

        /// <summary>
        /// Did not meet one or more <see cref="LensControlService.LensServiceApi.IDfuHandler.FirmwarePrerequisites"/>
        /// </summary>
        DfuPrerequisitesFailed = 18,

        /// <summary>
        /// No IDfuHandler set into LensServiceApi
        /// </summary>
        DfuHandlerNotImplemented = 19,

        /// <summary>
        /// ProgramData folder can't be created for downloaded update info file, or updates.
        /// </summary>
        DfuUnableToCreateTempFolder = 20,

        /// <summary>
        /// Device manager user interface was closed by user or by the application
        /// </summary>
        DfuIgnored = 21,
    }

}
