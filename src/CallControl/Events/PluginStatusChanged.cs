using LensControlService.Events;

namespace CallControl.Events
{
    /// <summary>
    /// Represents an event that indicates the status of a plugin has changed.
    /// </summary>
    public class PluginStatusChanged : IEvent
    {
        /// <summary>
        /// PluginId stays Guid.Empty unless set; both flags default to false.
        /// </summary>
        public Guid PluginId { get; init; } = Guid.Empty;
        public bool IsConnected { get; init; }
        public bool IsEnabled { get; init; }
    }
}
