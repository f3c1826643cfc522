using CallControl.Services.ActiveDeviceStore;
using System;

namespace CallControl.Softphones
{
    /// <summary>
    /// Unset strings are empty rather than null, and record equality compares all three properties.
    /// </summary>
    public record ActiveAudioDeviceOnSoftphone
    {
        public SoftphoneProcessType softphone { get; init; }
        public string deviceId { get; init; } = string.Empty;
        public string deviceName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Guid stays Guid.Empty unless the initializer sets it, so unset instances compare equal.
    /// </summary>
    public record PluginState
    {
        public Guid Guid { get; init; } = Guid.Empty;
        public int PluginId { get; init; }
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// If the plugin is enabled
        /// </summary>
        public bool IsEnabled { get; init; }
        /// <summary>
        /// If the softphone process is running
        /// </summary>
        public bool IsSoftphoneProcessRunning { get; init; }
        /// <summary>
        /// If CallControl is connected to the softphone process
        /// </summary>
        public bool IsConnectedToSoftphoneProcess { get; init; }
    }
}
