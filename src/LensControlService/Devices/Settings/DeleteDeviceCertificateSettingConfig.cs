/*
 * Deletes one certificate from a device: the requested value is parsed as a CertType name, mapped
 * to the device's own key for that certificate, and written to the device's "CA Delete CA Type"
 * setting. Reading the setting yields only its name, with no value.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.LensServiceApi.Messages;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting to delete certificate from device
/// </summary>
class DeleteDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations) : SettingConfigBase(settingName)
{
	// Once user wants to delete certificate, they should choose which one from these options, each is a setting on device:
	private const string DeleteProvisionClientSetting = "provisionClient";
	private const string DeleteProvisionServerCASetting = "provisionServerCa";
	private const string DeleteWifiCaCertSetting = "wifiCaCert";
	private const string DeleteWifiClientCertSetting = "wifiClientCert";

	private readonly IDeviceOperations deviceOperations = deviceOperations;

	public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await Task.FromResult(new Setting() { Name = SettingName });
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		if (data.SettingValue == null)
		{
			throw new ArgumentNullException("Setting value is empty");
		}

		// Parsing is case-sensitive, so "WifiCaCert" maps to "wifiCaCert" but "wificacert" fails.
		// A numeric string also parses, even one that matches no member.
		if (!Enum.TryParse<CertType>(data.SettingValue.ToString(), out CertType certType))
		{
			throw new ArgumentException($"Cannot parse certificate type {data.SettingValue}");
		}

		// The discard arm catches numeric values outside the four members and rejects them.
		string deviceCertTypeToDelete = certType switch
		{
			CertType.ProvisionClient => DeleteProvisionClientSetting,
			CertType.ProvisionServerCa => DeleteProvisionServerCASetting,
			CertType.WifiCaCert => DeleteWifiCaCertSetting,
			CertType.WifiClientCert => DeleteWifiClientCertSetting,
			_ => throw new ArgumentException("Unknown type of certificate")
		};

		// Addresses the device by its primary connection bus id, not the deviceId given to
		// GetAsync.
		var setting = new DeviceSettingRequestData()
		{
			DeviceType = device.DeviceType,
			Path = device.PrimaryConnectionBusDeviceId,
			SettingName = "CA Delete CA Type",
			SettingValue = deviceCertTypeToDelete
		};

		await deviceOperations.SetSettingAsync(setting, cancellationToken);
		// Reports success once the write completes; a failing write throws instead.
		return true;
	}
}
