/*
 * Declares the device enumeration modes and the events through which discovery reports a whole
 * device list at once, or one attach or detach at a time.
 */
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LensControlService.DeviceLibraries
{
	public enum DeviceEnumerationMode
	{
		Default,
		OnlySupported,
		UsbDevices,
		AllUsbDevices,
		AllUsbDevicesFullInfo
	}

	public interface IDeviceEnumeration
	{
		event Action<IEnumerable<DeviceNotificationData>>? Enumerated;
		/// <summary>
		/// Handlers return bool, and if several subscribe, raising the event yields only the last
		/// handler's result.
		/// </summary>
		event Func<DeviceNotificationData, bool>? Attached;
		event Func<DeviceNotificationData, bool>? Detached;
	}
}
