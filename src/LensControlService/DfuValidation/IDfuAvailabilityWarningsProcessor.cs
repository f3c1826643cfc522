/*
 * Declares the checks that decide whether a device can take a firmware update. Almost every check
 * receives a caller-owned List<DFUWarning>, so one list can be handed through several checks in
 * turn. Device state arrives as DeviceData. Call, postpone and battery state come in as concurrent
 * dictionaries keyed by device id, so the caller rather than the processor owns that shared state.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LensControlService.Utilities;

namespace LensControlService.DfuValidation
{
	public interface IDfuAvailabilityWarningsProcessor
	{
		IEnumerable<string> GetDevicesForForceCheckDfu(DfuActionType eventName);
		void AddDeviceToCache(DeviceData currentDeviceData);
		void RemoveDeviceFromCache(DeviceData deviceId);
		void CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses);
		void CheckDeviceInCall(DeviceData currentDeviceData, List<DFUWarning> statuses,
			ConcurrentDictionary<string, bool> deviceInCallStatus, bool currentlyInCall);
		/// <summary>
		/// The bool-returning checks also receive the warnings list, so a caller can both branch on
		/// the result and keep the list.
		/// </summary>
		bool CheckDeviceSupportedByAnyExecutor(DeviceData deviceData,List<DFUWarning> statuses);
		void ValidatePostponeStatus(DeviceData deviceData, List<DFUWarning> statuses, ConcurrentDictionary<string, PostponeUpdateData> deviceIdDfuPostponesDataPairs);
		bool CheckStatuses(DeviceData currentDeviceData, List<DFUWarning> statuses);
		void CheckCloudDisabled(DeviceData deviceData, List<DFUWarning> statuses, bool cloudConnectivityDisabled);
		/// <summary>
		/// Unlike its siblings, this takes the device id string rather than DeviceData, and uses it
		/// as the key into the battery dictionary.
		/// </summary>
		bool CheckBattery(ConcurrentDictionary<string, bool>  deviceIdDfuBatterySufficiencyPairs, string deviceId, List<DFUWarning> statuses);
		void HandleFirmwareVersionEqual(DeviceData deviceData,string targetVersion, List<DFUWarning> statuses);
		void HandleTargetedFirmwareLower(DeviceData deviceData,string targetVersion, List<DFUWarning> statuses);
		void HandleFirmwareNotAvailable(string deviceId,List<DFUWarning> statuses);
	}
}
