using CallControl.Services.ActiveDeviceStore;
using CallControl.Plugins;
using CallControl.Utilities;

using Microsoft.Extensions.Logging;

using System.Globalization;

using LCS = LensControlService.LensServiceApi.Messages;

namespace CallControl.Services.DeviceMetadataResolver;

/// <summary>
/// Service for resolving and preparing device metadata for Device Events
/// </summary>
public sealed class DeviceMetadataResolver(
        ILogger<DeviceMetadataResolver> logger,
        IActiveDeviceStore activeDeviceStore) : IDeviceMetadataResolver
{
	private readonly ILogger<DeviceMetadataResolver> logger = logger;
	private readonly IActiveDeviceStore activeDeviceStore = activeDeviceStore;

	/// <summary>
	/// Resolves device path and PID for the given LCS device, updates the system device,
	/// and stores the active device information in the device store.
	/// </summary>
	public Result<string> ResolveMetadata(Guid pluginId, LCS.Device lcsDevice, IDevice systemDevice)
	{
		// Any exception from the setters or the store becomes a Failure result. Values already set
		// on systemDevice stay set. The store keeps its previous entry if the throw comes before
		// SetActiveDevice.
		try
		{
			// Set metadata from LCS (becomes fallback source if system values not available)
			systemDevice.SetDeviceSerialNumber(lcsDevice.SerialNumber);
			systemDevice.SetDeviceBluetoothAddress(lcsDevice.BluetoothAddress);
			systemDevice.SetSdkAttachedDeviceName(lcsDevice.SystemName);

			// Check for cached active device
			var existingDevice = activeDeviceStore.GetActiveDevice(pluginId);

			// Resolve device path
			var devicePath = ResolveDevicePath(pluginId, lcsDevice, existingDevice);
			systemDevice.SetDeviceSystemPath(devicePath);

			// Resolve device PID
			var devicePid = ResolveDevicePid(pluginId, lcsDevice, existingDevice);
			// The record below reads path and PID back from systemDevice rather than the locals,
			// so it stores whatever systemDevice reports after these setters.
			systemDevice.SetDevicePid(devicePid);

			// Create new ActiveAudioDeviceInfo with resolved metadata
			var activeDevice = new ActiveAudioDeviceInfo
			{
				PluginId = pluginId,
				DeviceName = systemDevice.GetDeviceInterfaceFriendlyName(),
				DeviceId = systemDevice.GetId(),
				DevicePath = systemDevice.GetDeviceSystemPath(),
				DevicePid = systemDevice.GetDevicePid(),
				SystemDevice = systemDevice,
				Activated = false // Will be activated after plugin initialization
			};

			// Store metadata in ActiveDeviceStore
			activeDeviceStore.SetActiveDevice(pluginId, activeDevice);

			logger.LogInformation("ResolveMetadata() Resolved active audio device for PluginId: {PluginId}: DeviceName: {DeviceName}, DeviceId: {DeviceId}, DevicePath: {DevicePath}, DevicePid: {DevicePid}",
				pluginId,
				activeDevice.DeviceName,
				activeDevice.DeviceId,
				activeDevice.DevicePath,
				activeDevice.DevicePid);

			return Result<string>.Success();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "ResolveMetadata() Exception occurred for plugin {PluginId}", pluginId);
			return Result<string>.Failure($"Failed to resolve metadata for plugin {pluginId}: {ex.Message}");
		}
	}

	/// <summary>
	/// A cached path that is null or empty counts as absent and falls through to the LCS path.
	/// </summary>
	private string ResolveDevicePath(Guid pluginId, LCS.Device lcsDevice, ActiveAudioDeviceInfo? existingDevice)
	{
		// Prefer cached device path if available
		if (existingDevice != null && !string.IsNullOrEmpty(existingDevice.DevicePath))
		{
			logger.LogDebug("ResolveDevicePath() Using existing device path {Path} for plugin {PluginId}", existingDevice.DevicePath, pluginId);
			return existingDevice.DevicePath;
		}
		
		logger.LogDebug("ResolveDevicePath() Using LCS device path {Path} for plugin {PluginId}", lcsDevice.Path, pluginId);
		return lcsDevice.Path;
	}

	/// <summary>
	/// A cached PID wins unless it is 0, which stands for "not resolved", so a cached 0 is never
	/// reused. The LCS PID is read as bare hex with no "0x" prefix, e.g. "0A3F" gives 2623. Null,
	/// empty, overflowing or unparsable text yields 0.
	/// </summary>
	private uint ResolveDevicePid(Guid pluginId, LCS.Device lcsDevice, ActiveAudioDeviceInfo? existingDevice)
	{
		// Prefer cached device PID if available
		if (existingDevice != null && existingDevice.DevicePid != 0)
		{
			logger.LogDebug("ResolveDevicePid() Using existing device PID {DevicePid} for plugin {PluginId}", existingDevice.DevicePid, pluginId);
			return existingDevice.DevicePid;
		}
		
		// Parse LCS PID or default to 0
		if (uint.TryParse(lcsDevice.Pid, NumberStyles.HexNumber, null, out var parsedPid))
		{
			logger.LogDebug("ResolveDevicePid() Using LCS provided device PID {DevicePid} for plugin {PluginId}", parsedPid, pluginId);
			return parsedPid;
		}
		
		logger.LogWarning("ResolveDevicePid() Failed to parse LCS provided device PID {DevicePid} for plugin {PluginId}. Setting PID to 0.", lcsDevice.Pid, pluginId);
		return 0;
	}
}
