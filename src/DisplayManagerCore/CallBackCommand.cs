namespace DisplayManagerCore
{
    /// <summary>
    /// The command that trigger the call back function
    /// </summary>
    public enum CallBackCommand
    {
        /// <summary>
        /// A new display is attached
        /// </summary>
        EVENT_ATTACHED = 0,

        /// <summary>
        /// A display is dettached
        /// </summary>
        EVENT_DETACHED = 1,

        /// <summary>
        /// A display setting is updated
        /// </summary>
        EVENT_SETTING_UPDATE = 2,

        /// <summary>
        /// A new firmware version is available
        /// </summary>
        EVENT_FIRMWARE_UPDATE_AVAILABLE = 3,

        /// <summary>
        /// Firmware update has started
        /// </summary>
        EVENT_FIRMWARE_UPDATE_STARTED = 4,

        /// <summary>
        /// Firmware update has completed
        /// </summary>
        EVENT_FIRMWARE_UPDATE_COMPLETED = 5,
    }
}
