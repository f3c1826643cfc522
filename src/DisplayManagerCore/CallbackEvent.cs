namespace DisplayManagerCore
{
    /// <summary>
    /// An event of the display manager for its client (see <see cref="CallBackCommand"/>).
    /// </summary>
    public class CallbackEvent
    {
        public CallBackCommand Command { get; set; }
        public string DeviceId { get; set; }
        public DisplayInfo DisplayInfo { get; set; }
        public DisplaySetting DisplaySetting { get; set; }
        public string FirmwareVersion { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// Only the command and device id appear, which keeps log lines short.
        /// </summary>
        public override string ToString()
        {
            return $"{Command} {DeviceId}";
        }
    }
}
