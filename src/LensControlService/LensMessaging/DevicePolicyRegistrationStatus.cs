namespace LensControlService.LensMessaging
{
    /// <summary>
    /// Registration state of the device policy.
    /// </summary>
    internal enum DevicePolicyRegistrationStatus
    {
        /// <summary>
        /// Each status has an explicit number, so reordering members keeps the values.
        /// </summary>
        Pending = 0,
        WaitingForResponse = 1,
        Failed = 2,
        Registered = 3,
        ServiceError = 4
    }
}
