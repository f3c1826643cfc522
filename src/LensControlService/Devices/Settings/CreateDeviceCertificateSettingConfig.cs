using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting to accept device certificate: device, service CA, etc.
/// </summary>
class CreateDeviceCertificateSettingConfig : SettingConfigBase
{
	/// <summary>
	/// Setting that asks the device to prepare a CSR info for service to process it to a certificate and provide it as a file
	/// </summary>
	private const string CSRInfoProvision = "CSR Info Provision";

	/// <summary>
	/// Setting where the device places resulting CSR as a file (base64-encoded value)
	/// </summary>
	private const string CSRFileProvision = "CSR File Provision";

	/// <summary>
	/// First delay after the device prepares the CSR and device gets it as a file.
	/// Chosen based on previous experience when 10 ms was not enough to get CSR
	/// </summary>
	private const int DefaultFileWaitDelayInitial = 15;

	/// <summary>
	/// Maximum delay after preparing the CSR and getting it as a file.
	/// Chosen based on observing single device event with 210 ms delay
	/// </summary>
	private const int DefaultFileWaitDelayMax = 240;

	/// <summary>
	/// Maximum number of retries to get new CSR file
	/// </summary>
	private const int DefaultCsrFileRetriesMax = 10;

	private readonly IDeviceOperations deviceOperations;
	private readonly ISubscription subscription;

	private readonly int fileWaitDelayInitial;
	private readonly int fileWaitDelayMax;
	private readonly int csrFileRetriesMax;

	/// <summary>
	/// Sets up a certificate-provisioning setting without device-specific filtering of permissions.
	/// </summary>
	/// <param name="settingName">device-provisioning setting name</param>
	/// <param name="deviceOperations">success-validation of device</param>
	/// <param name="subscription">transfer of the CSR to subscribers</param>
	/// <param name="fileWaitDelayInitialMs">initial delay waiting for the CSR file. 15 ms by default because 6-15 ms was observed</param>
	/// <param name="fileWaitDelayMaxMs">maximum delay per retry while waiting for the CSR file. 240 ms by default</param>
	/// <param name="csrFileRetriesMax">maximum number of retries to get new CSR file</param>
	internal CreateDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations, ISubscription subscription, int fileWaitDelayInitialMs = DefaultFileWaitDelayInitial, int fileWaitDelayMaxMs = DefaultFileWaitDelayMax, int csrFileRetriesMax = DefaultCsrFileRetriesMax) : base(settingName)
	{
		this.deviceOperations = deviceOperations;
		this.subscription = subscription;
		fileWaitDelayInitial = fileWaitDelayInitialMs;
		fileWaitDelayMax = fileWaitDelayMaxMs;
		this.csrFileRetriesMax = csrFileRetriesMax;
	}

	public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
	{
		return await Task.FromResult(new Setting() { Name = SettingName });
	}

	public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
	{
		ValidateSetData(data);
		IEnumerable<BusListSettingsValueCompound> csrParams = GetCSRParams(data);
		// If no new CSR shows up within the retries, this throws. Nothing is published, and the
		// exception reaches the caller.
		string csr = await SetAndWaitForNewCSRAsync(csrParams, device, cancellationToken);

		// The CSR is published as if it had been read from the CSR File Provision setting, with
		// the same text in Value and ValueString.
		subscription.Publish(new DeviceSettingValueRead
		{
			DeviceId = device.DeviceId,
			Setting = new Setting()
			{
				Name = CSRFileProvision,
				Value = csr,
				ValueString = csr
			}
		});

		return true;
	}

	private async Task<string> SetAndWaitForNewCSRAsync(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
	{
		// The baseline is read before the request, so a file the device already held is not
		// mistaken for the new one. A failed read gives an empty baseline, and then any non-blank
		// file counts as new.
		string csrInitial = await GetCSRFile(device, cancellationToken);
		// When only FilePath entries were sent, nothing is provisioned and the current file,
		// possibly empty, is returned.
		if (!csrParams.Any())
			return csrInitial;

		await SetCSRInfoProvision(csrParams, device, cancellationToken);

		int retryTime = fileWaitDelayInitial;
		// Each failed read is followed by a doubled, capped delay. With the defaults that is 30,
		// 60, 120, then 240 ms, so ten reads wait 1890 ms in all. The first read comes right after
		// the request, and a delay follows even the last read.
		for (int retryCount = 0; retryCount < csrFileRetriesMax; retryCount++)
		{
			string csrNew = await GetCSRFile(device, cancellationToken);
			if (!string.IsNullOrWhiteSpace(csrNew) && !string.Equals(csrNew, csrInitial))
				return csrNew;

			retryTime = Math.Min(retryTime * 2, fileWaitDelayMax);
			await Task.Delay(retryTime, cancellationToken);
		}

		throw new Exception($"Failed to get new CSR after {csrFileRetriesMax} attempts.");
	}

	private static void ValidateSetData(DeviceSettingRequestData data)
	{
		// Null, missing or empty compound data is rejected before anything is sent to the device.
		if (data == null)
			throw new ArgumentException("Setting data cannot be null");

		if (data.SettingValueCompound == null)
			throw new ArgumentException("Setting compound data cannot be null");

		if (!data.SettingValueCompound.Any())
			throw new ArgumentException("Setting compound data cannot be empty");
	}

	private static IEnumerable<BusListSettingsValueCompound> GetCSRParams(DeviceSettingRequestData data)
	{
		// This is a deferred query, evaluated again each time it is enumerated. Entries named
		// "FilePath" never reach the device.
		return data.SettingValueCompound.Where(s => s.Name != "FilePath");
	}

	private static async Task<string> GetCSRFile(IAttachedDevice device, CancellationToken cancellationToken)
	{
		try
		{
			Setting csrFile = await device.GetSettingAsync(CSRFileProvision, cancellationToken);
			return csrFile?.ValueString ?? string.Empty;
		}
		catch (Exception)
		{
			// Any read failure counts as "no file yet", so the caller keeps retrying instead of
			// failing.
			return string.Empty;
		}
	}

	private async Task SetCSRInfoProvision(IEnumerable<BusListSettingsValueCompound> csrParams, IAttachedDevice device, CancellationToken cancellationToken)
	{
		var setting = new DeviceSettingRequestData()
		{
			DeviceType = device.DeviceType,
			Path = device.PrimaryConnectionBusDeviceId,
			SettingName = CSRInfoProvision,
			SettingValueCompound = csrParams,
			AutoMode = false
		};

		await deviceOperations.SetSettingAsync(setting, cancellationToken);
	}
}
