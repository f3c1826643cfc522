/*
 * Declares per-device operations. Property reads, the primary-device request and the DFU, reboot
 * and reset calls are keyed on a device path, while settings and firmware-update calls are keyed
 * on a device id. Setting reads return typed or generic setting records, and the write takes one
 * request record.
 */
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.DeviceLibraries.PolyBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Utilities.Logging;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries
{
	public interface IDeviceOperations
	{
		/// <summary>
		/// Any DeviceProperty alias queries the same value as its original, because both share one
		/// enum value.
		/// </summary>
		Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken);
		/// <summary>
		/// This is the only method whose token has a default, so it can be called without one.
		/// </summary>
		Task<Setting> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken = default);
		Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken);
		Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken);
		Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);
		Task<List<GenericSetting>> GetGenericSettingsAsync(string deviceId, CancellationToken cancellationToken);
		Task<GenericSetting> GetGenericSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
		Task SetSettingAsync(DeviceSettingRequestData deviceSettingRequestData, CancellationToken cancellationToken);
		Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken);
		void PrepareForDfu(string path);
		void ReleaseFromDfu(string path);
		void Reboot(string path);
		void Reset(string path);
	}
}
