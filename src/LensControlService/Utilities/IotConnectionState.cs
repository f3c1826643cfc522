namespace LensControlService.Utilities
{
    /// <summary>
    /// General connection State of the CCU
    /// </summary>
    public enum IotConnectionState
    {
        /// <summary>
        /// Connected is 0, so an unset state reads as Connected.
        /// </summary>
        Connected,
        Disconnected,
        Trying
    }
}
