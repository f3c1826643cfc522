namespace LensControlService.LensServiceApi.Messages
{
    /// <summary>
    /// Types of error.
    /// </summary>
    public enum SoftwareUpdateErrorReason
    {
        /// <summary>
        /// The unknown
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The could not get download URL
        /// </summary>
        CouldNotGetDownloadUrl,
        /// <summary>
        /// The timeout
        /// </summary>
        Timeout,
        /// <summary>
        /// The unable to download installer
        /// </summary>
        UnableToDownloadInstaller,
        /// <summary>
        /// The failed trying to run installer
        /// </summary>
        FailedTryingToRunInstaller,
        /// <summary>
        /// The maximum failed attempts exceeded
        /// </summary>
        MaxFailedAttemptsExceeded,
    }
}
