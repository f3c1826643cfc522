/*
 * Declares the events a device source raises for device updates, setting changes, system events
 * and device-managed firmware update status, each carrying its own notification record.
 */
using LensControlService.Utilities.Logging;
using LensControlService.Events;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries
{
	public interface IDeviceEvents
	{
		event Action<DeviceNotificationData> Updated;
		event Action<SettingChangeEventData> SettingChanged;
		event Action<PolyBus.Dll.DataModel.DeviceSystemEventNotification> SystemEvent;
		event Action<ValnenexBus.Dll.Notifications.BusFirmwareUpdateNotification> DeviceManagedDFUStatusChanged;
	}
}
