/*
 * Links devices known to LCS with capture devices enumerated from the system, in both directions.
 * The LCS-side matches read the device repository on each call and filter it by online state,
 * attachment and a connection type (USB, Bluetooth, or any). The system-side matches compare IDs
 * or friendly names case-insensitively. Bluetooth MAC matching goes from a system device back to
 * LCS. Every public method returns a Result that holds either the device or an error string, and
 * each error is logged before it is returned.
 */
using CallControl.LcsDevices;
using CallControl.Plugins;
using CallControl.Utilities;

using LensControlService.LensServiceApi.Messages;

using Microsoft.Extensions.Logging;

namespace CallControl.Services.DeviceMatcher;

/// <summary>
/// Service for matching LCS devices to system audio devices based on various criteria
/// </summary>
public sealed class DeviceMatcher(
        ILogger<DeviceMatcher> logger,
        ILcsDeviceRepository lcsDeviceRepository,
        ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator) : IDeviceMatcher
{
	private readonly ILogger<DeviceMatcher> logger = logger;
	private readonly ILcsDeviceRepository lcsDeviceRepository = lcsDeviceRepository;
	private readonly ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator = systemAudioDeviceEnumerator;

	/// <summary>
	/// Matches an LCS device by plugin name and device ID using connection type preference.
	/// Searches for devices that match either the plugin name (containing the LCS SystemName) or the device ID (exact serial number match).
	/// </summary>
	public Result<Device, string> MatchLcsDeviceByNameOrId(string deviceName, string deviceId, SupportedDeviceConnectionType connectionType = SupportedDeviceConnectionType.All)
	{
		// An empty repository is reported as its own error string. That string converts implicitly
		// into the failed Result.
		var lcsDevices = lcsDeviceRepository.GetDevices();
		if (!lcsDevices.Any())
		{
			var error = "LCS device list is empty";
			logger.LogWarning("MatchLcsDeviceByNameOrId: {Error}", error);
			return error;
		}

		// Only USB matching uses deviceId, as an exact serial number. The other branches match
		// only on whether deviceName contains the LCS SystemName. All, and any other enum value,
		// falls to the type-agnostic search. Example: deviceName "Headset Foo Stereo" matches an
		// LCS device whose SystemName is "Foo", but not the reverse.
		var matchingDevice = connectionType switch
		{
			SupportedDeviceConnectionType.USB => FindUsbDevice(lcsDevices, deviceName, deviceId),
			SupportedDeviceConnectionType.Bluetooth => FindBluetoothDevice(lcsDevices, deviceName),
			_ => FindAnyDevice(lcsDevices, deviceName)
		};

		if (matchingDevice == null)
		{
			var error = $"No LCS device matches name '{deviceName}' or ID '{deviceId}' for connection type '{connectionType}'";
			logger.LogWarning("MatchLcsDeviceByNameOrId: {Error}", error);
			return error;
		}

		return matchingDevice;
	}

	/// <summary>
	/// Matches any available LCS device using connection type preference.
	/// Searches for any LCS device using type preference. Return the first one found.
	/// </summary>
	public Result<Device, string> MatchLcsDeviceByConnectionType(SupportedDeviceConnectionType connectionType)
	{
		var lcsDevices = lcsDeviceRepository.GetDevices();
		if (!lcsDevices.Any())
		{
			var error = "LCS device list is empty";
			logger.LogWarning("MatchLcsDeviceByConnectionType: {Error}", error);
			return error;
		}

		// No name or ID is involved here: the first device in repository order that passes the
		// connection filters is returned.
		var matchingDevice = connectionType switch
		{
			SupportedDeviceConnectionType.USB => FindFirstAvailableUsbDevice(lcsDevices),
			SupportedDeviceConnectionType.Bluetooth => FindFirstAvailableBluetoothDevice(lcsDevices),
			_ => FindFirstAvailableAnyDevice(lcsDevices)
		};

		if (matchingDevice == null)
		{
			var error = $"No available LCS device found for connection type '{connectionType}'";
			logger.LogWarning("MatchLcsDeviceByConnectionType: {Error}", error);
			return error;
		}

		return matchingDevice;
	}

	/// <summary>
	/// Matches a system audio device by device ID or device name.
	/// Searches for devices that match either the device ID (contained match) or device name (contained match).
	/// </summary>
	public Result<IDevice, string> MatchSystemDeviceByIdOrName(string deviceId, string deviceName)
	{
		try
		{
			var systemDevices = systemAudioDeviceEnumerator.GetCaptureDeviceList();

			// First try to match by device ID (for SDK attached devices)
			IDevice? matchingDevice = string.IsNullOrEmpty(deviceId) ? null : systemDevices.FirstOrDefault(device => device.GetId().Contains(deviceId, StringComparison.OrdinalIgnoreCase));
			// The passed ID only needs to be a case-insensitive substring of the system device ID.
			// Empty IDs are skipped because Contains with an empty string is true for every
			// device, which would always pick the first one.
			if (matchingDevice != null)
			{
				logger.LogDebug("MatchSystemDeviceByIdOrName: Matched by device ID {DeviceId}", deviceId);
				return Result<IDevice, string>.Success(matchingDevice);
			}

			// Fallback to match by device interface friendly name for non-SDK attached devices
			matchingDevice = string.IsNullOrEmpty(deviceName) ? null : systemDevices.FirstOrDefault(device => device.GetDeviceInterfaceFriendlyName().Contains(deviceName, StringComparison.OrdinalIgnoreCase));
			// The name fallback runs only when the ID finds nothing. An empty name is skipped for
			// the same reason as the ID.
			if (matchingDevice != null)
			{
				logger.LogDebug("MatchSystemDeviceByIdOrName: Matched by device name {DeviceName}", deviceName);
				return Result<IDevice, string>.Success(matchingDevice);
			}

			var noMatchError = $"No system device matches ID '{deviceId}' or name '{deviceName}'";
			logger.LogWarning("MatchSystemDeviceByIdOrName: {Error}", noMatchError);
			return noMatchError;
		}
		catch (Exception ex)
		{
			// Any exception from the enumerator or the device accessors is turned into a failed
			// Result that holds the exception message.
			var errorMsg = "Exception occurred while matching system device: " + ex.Message;
			logger.LogError(ex, "MatchSystemDeviceByIdOrName: {Error}", errorMsg);
			return errorMsg;
		}
	}

	/// <summary>
	/// Matches a system audio device by LCS device information (SystemName).
	/// Searches for devices that match the LCS device's SystemName (contained match).
	/// </summary>
	public Result<IDevice, string> MatchSystemDeviceByLcsDevice(Device lcsDevice)
	{
		var lcsDeviceName = lcsDevice.SystemName;
		// An empty SystemName is rejected up front because Contains("") would match every system
		// device.
		if (string.IsNullOrEmpty(lcsDeviceName))
		{
			var error = "LCS device SystemName is empty";
			logger.LogWarning("MatchSystemDeviceByLcsDevice: {Error}", error);
			return error;
		}

		var systemDevices = systemAudioDeviceEnumerator.GetCaptureDeviceList();

		var matchingDevice = systemDevices.FirstOrDefault(systemDevice =>
			systemDevice.GetDeviceInterfaceFriendlyName().Contains(lcsDeviceName, StringComparison.OrdinalIgnoreCase));

		if (matchingDevice == null)
		{
			// The list of friendly names is built only on failure, as debug output.
			var availableDevices = systemDevices.Select(dev => dev.GetDeviceInterfaceFriendlyName()).ToArray();
			logger.LogDebug("MatchSystemDeviceByLcsDevice: Available system devices: [{Devices}]", string.Join(", ", availableDevices));
			var error = $"No system device matches LCS device '{lcsDeviceName}'";
			logger.LogWarning("MatchSystemDeviceByLcsDevice: {Error}", error);
			return error;
		}

		return Result<IDevice, string>.Success(matchingDevice);
	}

	/// <summary>
	/// Matches an LCS device using a system device's Bluetooth MAC address.
	/// </summary>
	public Result<Device, string> MatchLcsDeviceBySystemDevice(IDevice systemDevice)
	{
		var systemDeviceBluetoothAddress = systemDevice.GetBtMacAddress();
		// Whitespace-only addresses count as missing. This is logged at debug level, because
		// devices without Bluetooth are an expected case.
		if (string.IsNullOrWhiteSpace(systemDeviceBluetoothAddress))
		{
			var error = "System device has no Bluetooth MAC address";
			logger.LogDebug("MatchLcsDeviceBySystemDevice: {Error}", error);
			return error;
		}

		var lcsDevices = lcsDeviceRepository.GetDevices();
		// The LCS address must contain the system address, so a longer or differently framed LCS
		// address string still matches. ToList is used so the matches can be counted.
		var matchingDevice = lcsDevices
			.Where(device => !string.IsNullOrEmpty(device.BluetoothAddress) &&
				device.BluetoothAddress.Contains(systemDeviceBluetoothAddress, StringComparison.OrdinalIgnoreCase))
			.ToList();

		if (matchingDevice.Count == 0)
		{
			var error = $"No LCS device matches Bluetooth MAC address '{systemDeviceBluetoothAddress}'";
			logger.LogWarning("MatchLcsDeviceBySystemDevice: {Error}", error);
			return error;
		}

		// When several devices match, the first one in repository order is used and a warning is
		// logged.
		if (matchingDevice.Count > 1)
		{
			logger.LogWarning("MatchLcsDeviceBySystemDevice: {Count} LCS devices match Bluetooth MAC address {BtMacAddress}. Using first match.", matchingDevice.Count, systemDeviceBluetoothAddress);
		}

		return Result<Device, string>.Success(matchingDevice[0]);
	}

	/// <summary>
	/// Here "Bluetooth" means online, attached, no USB connection entry, and a Bluetooth address. A
	/// device that also has a USB entry is therefore only found by the USB searches.
	/// </summary>
	private Device? FindBluetoothDevice(IEnumerable<Device> devices, string deviceName)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			!lcsDevice.ConnectionDetails.Any(cd => cd.Type == LensControlService.Utilities.DeviceConnection.USB) &&
			!string.IsNullOrEmpty(lcsDevice.BluetoothAddress) &&
			!string.IsNullOrEmpty(lcsDevice.SystemName) &&
			deviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The device must have a USB connection entry and a serial number. It matches on either a name
	/// containing SystemName or an exact case-insensitive serial number.
	/// </summary>
	private Device? FindUsbDevice(IEnumerable<Device> devices, string deviceName, string deviceId)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			lcsDevice.ConnectionDetails.Any(cd => cd.Type == LensControlService.Utilities.DeviceConnection.USB) &&
			!string.IsNullOrEmpty(lcsDevice.SerialNumber) &&
			!string.IsNullOrEmpty(lcsDevice.SystemName) &&
			(deviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase) ||
			 string.Equals(lcsDevice.SerialNumber, deviceId, StringComparison.OrdinalIgnoreCase)));
	}

	/// <summary>
	/// No connection type filter applies here, only online state, attachment and the SystemName
	/// containment check.
	/// </summary>
	private Device? FindAnyDevice(IEnumerable<Device> devices, string deviceName)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			!string.IsNullOrEmpty(lcsDevice.SystemName) &&
			deviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Uses the same Bluetooth filters as FindBluetoothDevice, without a name check.
	/// </summary>
	private Device? FindFirstAvailableBluetoothDevice(IEnumerable<Device> devices)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			!lcsDevice.ConnectionDetails.Any(cd => cd.Type == LensControlService.Utilities.DeviceConnection.USB) &&
			!string.IsNullOrEmpty(lcsDevice.BluetoothAddress));
	}

	/// <summary>
	/// Uses the same USB filters as FindUsbDevice, without a name or serial comparison.
	/// </summary>
	private Device? FindFirstAvailableUsbDevice(IEnumerable<Device> devices)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			lcsDevice.ConnectionDetails.Any(cd => cd.Type == LensControlService.Utilities.DeviceConnection.USB) &&
			!string.IsNullOrEmpty(lcsDevice.SerialNumber));
	}

	/// <summary>
	/// A non-empty SystemName is still required, so devices with no name are never chosen.
	/// </summary>
	private Device? FindFirstAvailableAnyDevice(IEnumerable<Device> devices)
	{
		return devices.FirstOrDefault(lcsDevice =>
			lcsDevice.State == LensControlService.Utilities.DeviceState.Online &&
			lcsDevice.Attached &&
			!string.IsNullOrEmpty(lcsDevice.SystemName));
	}
}
