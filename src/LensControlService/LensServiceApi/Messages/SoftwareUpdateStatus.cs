namespace LensControlService.LensServiceApi.Messages
{

    /// <summary>
    /// Status of Software Update download and preparation for each device.
    /// </summary>
    public enum SoftwareUpdateStatus
    {

        /// <summary>
        /// Pending, waiting for other device to activate.
        /// </summary>
        Pending,

        /// <summary>
        /// Status is in downloading.
        /// </summary>
        Downloading,

        /// <summary>
        /// Status is installing software.
        /// </summary>
        Installing,

        /// <summary>
        /// Error downloading installer.
        /// </summary>
        Error
    }
}
