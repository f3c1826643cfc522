/*
 * Sends an admin password change to a device and reports the outcome as an event rather than
 * through the return value. GetAsync returns only the setting name, with no value.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting to change the device's admin password; the outcome is published as <see cref="DevicePasswordChangedReceived"/>.
/// </summary>
class ChangeDevicePasswordAdminSettingConfig(string settingName, IDeviceOperations deviceOperations, ISubscription subscription) : SettingConfigBase(settingName)
{
	private readonly IDeviceOperations deviceOperations = deviceOperations;
	private readonly ISubscription subscription = subscription;

	public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await Task.FromResult(new Setting() { Name = SettingName });
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		try
		{
			// The request is forwarded with its path replaced by the device's primary bus ID. Any
			// exception is caught and published as a failed DevicePasswordChangedReceived carrying
			// its message. SetAsync returns true in both cases.
			await deviceOperations.SetSettingAsync(data with { Path = device.PrimaryConnectionBusDeviceId }, cancellationToken);
			subscription.Publish(new DevicePasswordChangedReceived { DeviceId = device.DeviceId, Status = true });
		}
		catch (Exception ex)
		{
			subscription.Publish(new DevicePasswordChangedReceived { DeviceId = device.DeviceId, Status = false, ErrorDesc = ex.Message });
		}

		return true;
	}
}
