using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Map since we allow to rename a device settings
    /// </summary>
    [ExcludeFromCodeCoverage]
    public record SettingsNameMap
    {
        /// <summary>
        /// DeviceId for PolyApi
        /// </summary>
        public string DeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Original softwareName of the setting
        /// </summary>
        public string OriginalSettingName { get; init; } = string.Empty;

        /// <summary>
        /// Renamed settingName because it can`t be same as parent
        /// </summary>
        public string RenamedSettingName { get; init; } = string.Empty;
    }
}
