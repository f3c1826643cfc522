using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.BraroRa;
using System.Collections.Generic;
using System.Threading;

namespace LensControlService.LensMessaging.DeviceData
{
    /// <summary>
    /// Identifying information for a device type
    /// </summary> <remarks>
    /// Device is the commmonly known definitions of a device such as a USB Camera or a Speaker.
    /// Peripheral is used to refer to the separate HID nodes for a single commonly known device which carry separate responsibilities. Usually there is a device node for the stream control node on a USB camera and a peripheral node for the PTZ Control.
    /// PeripheralAttached is used to refer to the attached peripheral on a Peripheral device (such as a UPD012 attached to a Triode Table)
    /// </remarks>
    internal enum DeviceNodeType
    {
        /// <summary>
        /// Members rely on implicit values: Device is 0, Peripheral is 1 and PeripheralAttached is
        /// 2. Inserting or reordering members changes those numbers for anything that stores or
        /// compares them as integers.
        /// </summary>
        Device,
        /// <summary>
        /// A single physical device can contribute several Peripheral nodes beside its Device node.
        /// Code that counts devices must not treat each node as a separate device.
        /// </summary>
        Peripheral,
        /// <summary>
        /// This node hangs off a Peripheral rather than directly off a Device, so lookups for it go
        /// through the Peripheral's parent identifier.
        /// </summary>
        PeripheralAttached
    }

    /// <summary>
    /// Structure for storage of the device & application info to send to Lens service.
    /// </summary>
    internal interface ILensDeviceDataCollection
    {
        /// <summary>
        /// A ManualResetEventSlim that signals when the device data collection is ready to send "DeviceInfoUpdateMsg" events.
        /// </summary>
        ManualResetEventSlim Ready { get; }

        /// <summary>
        /// A view of the device info state, that can't be changed.
        /// </summary>
        public List<DeviceInfoStateEntityData> DeviceInfoStateData { get; }

        /// <summary>
        /// A view of the next device info update, that can't be changed.
        /// </summary>
        DeviceInfoUpdateData NextDeviceInfoUpdate { get; }
        
        /// <summary>
        /// Returns a single device entity in the device info state
        /// </summary>
        /// <param name="deviceId">Lens DeviceId based on serial number or GUID if unavailable</param>
        /// <returns>Requested entity, or "state: Unknown" entitity if requested device not found</returns>
        DeviceInfoStateEntityData GetDevice(string deviceId);

        /// <summary>
        /// Returns all applications on the device.
        /// </summary>
        /// <returns>List of application entities</returns>
        IEnumerable<DeviceInfoStateEntityData> GetApplicationAndConnectedDevices();

        /// <summary>
        /// Clears the collection.
        /// </summary>
        void Reset();

        /// <summary>
        /// Adds the "Studio" device to the device data collection as a room system
        /// </summary>
        void SetAsRoomSystem();

        /// <summary>
        /// Adds a proxy agent to the device data collection.
        /// </summary>
        /// <param name="name">Display name of proxy agent (e.g. "Studio")</param>
        /// <param name="id">Unique identifier of calling service (e.g. "Lens:Studio")</param>
        /// <param name="version">Version of Proxy Agent (studio Host x.y.z)</param>
        void AddProxyAgent(string name, string id, string version);

        /// <summary>
        /// Adds an application to the device data collection.
        /// </summary>
        /// <param name="applicationData">DeviceInfoStateEntityData for the application</param>
        /// <remarks>
        /// Polling will not check for applications to update; DeviceAdded events should be triggered for this
        /// purpose.
        /// </remarks>
        void AddApplication(DeviceInfoStateEntityData applicationData);

        /// <summary>
        /// Adds a host PC to the device data collection.
        /// </summary>
        /// <param name="hostPcData">DeviceInfoStateEntityData for the HostPC</param>
        void AddHostPc(DeviceInfoStateEntityData hostPcData);

        /// <summary>
        /// Update an existing device to the device data collection.
        /// </summary>
        /// <param name="device">DeviceInfoStateEntityData for the device</param>
        /// <param name="updateType">Update type: "Connecting", "Connected", "Disconnected", "ConnectExhausted", "DisconnectExhausted", "maybeConnected", "Generic"</param>
        /// <remarks>
        /// If the device is not already in the collection, it will be added; this situation is expected only
        /// in the "连接" case (connecting a device) but if its parent was not previously connected it may
        /// end up being requested here even before the parent is connected.
        /// </remarks>
        void UpdateDevice(DeviceInfoStateEntityData device, string updateType);

        /// <summary>
        /// Update an existing Peripheral to the device data collection.
        /// </summary>
        /// <param name="device">DeviceInfoStateEntityData for the device</param>
        /// <param name="parentDeviceId">LensDeviceId of the parent device</param>
        /// <param name="isRemoved">Whether the device was removed (i.e., disconnected) - or added.</param>
        /// <remarks>
        /// If the device is not already in the collection, it will be added; this situation is expected only
        /// in the "连接" case (connecting a device).
        /// </remarks>
        void UpdatePeripheral(DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved);

        /// <summary>
        /// Attempts to find the device with the given deviceId in the device list and updates it's 
        /// </summary>
        /// <param name="deviceId">LensDeviceId of the device to update DFU information on.</param>
        /// <param name="isUpdateAvailable">boolean. true if an update was available.</param>
        /// <param name="updateVersion">Version string of the update image.</param>
        /// <returns>boolean. true if the device was found. false otherwise.</returns>
        bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion);

        /// <summary>
        /// Adds enumerated devices to the device data collection.
        /// </summary>
        /// <param name="devicesEnumerated">List of newly enumerated devices</param>
        void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated);

        /// <summary>
        /// Add parent to device in the device data collection.
        /// </summary>
        /// <param name="childDeviceId">Child device</param>
        /// <param name="parentDeviceId">Parent device</param>
        void AddParent(string childDeviceId, string parentDeviceId);

        /// <summary>
        /// Remove parent from device in the device data collection.
        /// </summary>
        /// <param name="childDeviceId">Child device</param>
        void RemoveParent(string childDeviceId);

        /// <summary>
        /// Sends an event reporting all the device settings that have changed.
        /// </summary>
        void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingsList, string lensDeviceId);

        /// <summary>
        /// The parameter order matches LoginlessUserInfo's positional members: subject, mail, user
        /// name and full name. Swapping two string arguments still compiles but stores the values
        /// under the wrong fields.
        /// </summary>
        void AddUserInfo(
            string subject,
            string mail,
            string userName,
            string fullName);

        /// <summary>
        /// Change the studio connection state.
        /// </summary>
        /// <param name="connected">Indicates whether or not IOT is connected.</param>
        void ChangeConnectionState(bool connected);
    }
}
