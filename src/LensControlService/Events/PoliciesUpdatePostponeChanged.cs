/*
 * Event record carrying a device's postpone policy and update source: strings default to empty,
 * the postpone count to -1 and UseLatest to true.
 */
namespace LensControlService.Events
{
    public record PoliciesUpdatePostponeChanged : IEvent
    {
        public string DeviceId { get; init; } = string.Empty;
        public int AllowUpdatePostponeTimes { get; init; } = -1;
        public string Version { get; init; } = string.Empty;
        public string ArchiveUrl { get; init; } = string.Empty;
        /// <summary>
        /// This is nullable, yet it defaults to true, so null appears only when set explicitly.
        /// </summary>
        public bool? UseLatest { get; init; } = true;
        public string LensDeviceId { get; init; } = string.Empty;
        public string ApplicationDeviceId { get; init; } = string.Empty;
        public string ReleaseNotesUrl { get; init; } = string.Empty;
        /// <summary>
        /// This is a plain bool, false unless set.
        /// </summary>
        public bool IgnorePolicyDfuAndUseReleaseChannel { get; init; }
    }
}
