/*
 * Installs a certificate file on a device by writing a setting. SetAsync parses the setting value
 * as JSON naming a local file and reads the file's bytes. When the bytes decode as a PKCS#12
 * archive with an empty password, they are replaced by the re-exported form. The bytes are then
 * written base64-encoded to the device's primary bus path. GetAsync returns only the setting name.
 */
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting to install a certificate file on the device: the value names the file (<see cref="InstallDeviceCertificateData"/>),
/// whose body, re-exported when it is a PKCS#12 archive, is written to the device's setting base64-encoded.
/// </summary>
class InstallDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations, ICertificatesUtilities certificatesUtilities) : SettingConfigBase(settingName)
{
	private readonly IDeviceOperations deviceOperations = deviceOperations;
	private readonly ICertificatesUtilities certificatesUtilities = certificatesUtilities;

	public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await Task.FromResult(new Setting() { Name = SettingName });
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// A null setting value throws ArgumentNullException, a JSON literal null throws
		// ArgumentException, and malformed JSON throws from the deserializer.
		var certificate = JsonSerializer.Deserialize<InstallDeviceCertificateData>(data.SettingValue?.ToString() ?? throw new ArgumentNullException("Setting value is empty"), DefaultJsonOptions.Deserialize)
			?? throw new ArgumentException("Cannot read the certificate to install");

		byte[] body = await File.ReadAllBytesAsync(certificate.FilePath, cancellationToken);
		// When decoding fails or yields null, the file's original bytes are sent unchanged.
		if (certificatesUtilities.TryDecodeAndReexportPFX(body, string.Empty, out byte[] reExportedBody) && reExportedBody != null)
		{
			body = reExportedBody;
		}

		await deviceOperations.SetSettingAsync(new DeviceSettingRequestData()
		{
			DeviceType = device.DeviceType,
			Path = device.PrimaryConnectionBusDeviceId,
			SettingName = SettingName,
			SettingValue = Convert.ToBase64String(body)
		}, cancellationToken);
		return true;
	}
}
