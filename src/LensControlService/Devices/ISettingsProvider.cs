/*
 * Internal settings source for devices. Every query and write takes a device ID or request data,
 * and most take a cancellation token. It reads one setting or a list of settings, writes a setting
 * through DeviceSettingRequestData, replaces a setting's possible values, and checks for and
 * requests firmware updates. It also raises SettingChanged.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.Devices
{
    internal interface ISettingsProvider : IDisposable
    {
        event Action<Setting> SettingChanged;
        Task<Setting?> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
        /// <summary>
        /// includeCurrentSettingValues chooses whether current values are read along with the
        /// settings; the result may be null.
        /// </summary>
        Task<List<Setting>?> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);
        Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken);
        Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken);
        Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken);
        void OnSettingChangedAsync(Setting changedSetting);
        Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
        Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings);
        Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string> possibleValues,
            CancellationToken cancellationToken);
    }
}
