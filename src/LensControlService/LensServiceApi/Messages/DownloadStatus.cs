namespace LensControlService.LensServiceApi.Messages
{

    /// <summary>
    /// Status of Software Update download and preparation for each device.
    /// </summary>
    public enum DownloadStatus
    {

        /// <summary>
        /// The process is not performed on this system.
        /// </summary>
        NotAvailable,

        /// <summary>
        /// Download and prepation is unnecessary (no suitable updates available).
        /// </summary>
        NotNeeded,

        /// <summary>
        /// Download and prepation is scheduled.
        /// </summary>
        Pending,

        /// <summary>
        /// Download and prepation is in progress.
        /// </summary>
        InProgress,

        /// <summary>
        /// Download of update succeeded on this device.
        /// </summary>
        Succeeded,

        /// <summary>
        /// Failed to complete download for some reason (communication to the server, etc.)
        /// </summary>
        Failed,

        /// <summary>
        /// Download was canceled.
        /// </summary>
        Canceled
    }
}
