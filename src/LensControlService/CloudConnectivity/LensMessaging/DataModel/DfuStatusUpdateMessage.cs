namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Represents an update message for a Device Firmware Upgrade (DFU) status.
    /// </summary>
    public record DfuStatusUpdateMessage
    {
        /// <summary>
        /// Every field is a string that defaults to empty, never null. This includes
        /// PercentageComplete, which is text and not a number.
        /// </summary>
        public string Pid { get; init; } = string.Empty;
        public string ArchiveFile { get; init; } = string.Empty;
        public string SubFile { get; init; } = string.Empty;
        public string PercentageComplete { get; init; } = string.Empty;
        public string FailureReason { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
    }
}
