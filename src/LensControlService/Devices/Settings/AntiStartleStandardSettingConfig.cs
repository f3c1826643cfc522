using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting to merge standard anti-startle profile with legacy anti-startle settings
/// </summary>
class AntiStartleStandardSettingConfig(string settingName, IDeviceOperations deviceOperations)
	: AntiStartleSettingsConfigBase(settingName)
{
	private readonly IDeviceOperations deviceOperations = deviceOperations;

	/// <summary>
	/// Returns value of standard anti-startle setting if only one of user-defined or standard setting present.
	/// Otherwise, returns null because Camera is going to return both settings
	/// </summary>
	public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
	{
		// This read is outside the try, so failing to read the standard setting propagates. A
		// failing user-defined lookup is ignored and the standard setting is returned.
		Setting? standardSetting = await deviceOperations.GetSettingAsync(deviceId, SettingName, CancellationToken.None);
		try
		{
			Setting? userDefinedSetting = await deviceOperations.GetSettingAsync(deviceId, "Anti-Startle", CancellationToken.None);
			if (standardSetting != null && userDefinedSetting != null)
			{
				// Returning null hides this setting when both exist and leaves them to the
				// combined setting.
				return null!;
			}
		}
		catch
		{
		}
		return standardSetting!;
	}

	/// <summary>
	/// Sets both user-defined and standard anti-startle profile when user sets any of them.
	/// Returns a changedSetting to notify caller that one of the anti-startle profile setting has changed and 
	/// allows all external subscribers to react that the value changed.
	/// This does not include the other setting since only one can be notified (so IndividualDeviceSettingsService can publish event) by this config
	/// All listeners have to query the changed and other anti-startle setting value
	/// </summary>
	/// <param name="changedSetting">the anti-startle setting that was changed</param>
	/// <param name="device">device to use</param>
	/// <returns>Task</returns>
	public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
	{
		try
		{
			Setting? existingAntiStartleProfile = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Anti-Startle", CancellationToken.None);
			// The order is standard, then user-defined, the same order the enhanced config uses. A
			// null result or any exception falls back to the base handling of the changed setting
			// alone.
			Setting? newAntiStartleProfile = CreateCombinedAntiStartleSetting(changedSetting, existingAntiStartleProfile);
			if (newAntiStartleProfile != null)
			{
				return newAntiStartleProfile;
			}
		}
		catch
		{
		}
		return base.OnSettingChanged(changedSetting, device);
	}
}
