/*
 * Declares a device library's contract: setup, a notification loop tied to a cancellation token,
 * re-enumeration, version and logging queries, two outgoing requests, and an event reporting
 * call-control commands with a string payload.
 */
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.Events;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.DeviceLibraries
{
	public interface IDeviceLibrary
	{
		void Initialize();
		Task ProcessNotificationsAsync(CancellationToken cancellationToken);
		void ReEnumerateDevices();
		Task<List<BusGetVersionsData>> GetAllLibrariesAsync(CancellationToken cancellationToken);
		void SetLoggingConfiguration(string logFilePath, int logLevel);
		LensControlService.Utilities.DeviceStructures.Log GetLoggingConfiguration();
		Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken);
		Task SendAERSEventSettingAsync(BusAERSEventSetting busAERSEventSetting, CancellationToken cancellationToken);
		/// <summary>
		/// Because BusCallControlCommands gives each command two names with one value, a handler
		/// can compare against either name, such as CallEvent or CallStateUpdated.
		/// </summary>
		event Action<BusCallControlCommands, string> CallControlEventReceived;
	}
}
