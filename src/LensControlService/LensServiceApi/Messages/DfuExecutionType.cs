namespace LensControlService.LensServiceApi.Messages
{

    /// <summary>
    /// Dfu Execute Type
    /// </summary>
    public enum DfuExecutionType
    {

        /// <summary>
        /// UI only.  Selects device's currently safe toupdate firmware
        /// </summary>
        SelectedFirmware,

        /// <summary>
        /// UI only.  Updates to latest safe firmware version on this system - convenience
        /// for user who pressed Update Now button early on.
        /// </summary>
        NewestAvailableFirmware,

        /// <summary>
        /// For silent mode updates, files are enumerated through <see
        /// cref="IDfuHandler.GetPathToLatestContentAsync()"/>.
        /// </summary>
        CustomFirmwareFile,
        /// <summary>
        /// Members take implicit values in declaration order. Inserting one before this shifts the
        /// numbers of this member and SoftwareUpdate.
        /// </summary>
        Immediate,

        // a DFU that a Lens Cloud software update policy asks for
        SoftwareUpdate
    }
}
