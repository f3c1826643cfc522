using System.Globalization;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.LcsDevices
{
    /// <summary>
    /// Encapsulates the tracking and management of specialized devices,
    /// providing methods to add, remove, and query active devices in a thread-safe manner.
    /// </summary>
    /// <remarks>Intended for scenarios where device handling requires ordering and concurrency control.
    /// All public methods are thread-safe, allowing concurrent access from multiple threads. Logging output is provided
    /// to support diagnostics and troubleshooting. Designed for LCS devices where the ordering of devices can be critical (Lens devices) in certain scenarios.
    /// The active device is not just determined by the device which has last been attached.</remarks>
    /// <param name="logger">The logger used to record diagnostic information about device management operations.</param>
    public sealed class LcsDeviceRepository(ILogger<LcsDeviceRepository> logger) : ILcsDeviceRepository
    {
        private ILogger<LcsDeviceRepository> logger = logger;

        /// <summary>
        /// These values are compared with VIDs parsed from hex strings, so a device must report its
        /// VID as hex digits, for example "03F0".
        /// </summary>
        private const int HpVid = 0x03F0; // 1008
        private const int NorsafenVid = 0x047F; // 1151
        private const int ValnenexVid = 0x095D; // 2397 

        /// <summary>
        /// These PIDs are consulted only after the VID has matched one of the three constants
        /// above. They are compared as integers parsed from the device's hex string.
        /// </summary>
        private static readonly HashSet<int> supportedDevicePids = new HashSet<int>
        {
            0x01C2, // PC Blue Tooth bands - Valnenex Headset Server (PHS) Share
            0x02C2, // Valnenex Voyager Free 60 UC (USB-C)
            0x03C2, // Valnenex Voyager Free 60 UC (Bluetooth LE)
            0x04C2, // Valnenex Voyager Legend UC (USB-C)
            0x05C2, // Valnenex Voyager 4300 UC (USB)
            0x05C8, // Valnenex Voyager 4310 UC (USB-C)
            0x06C5, // Valnenex Voyager 4320 UC (USB-A) 
            0x06C8, // Valnenex Voyager 4320 UC (USB-C)
            0x4317, // IXVEVO UCCP Voyager Studio Speaker and Phone
            0x4315, // IXVEVO UCCP Voyager Studio USB Phone
            0xC053,
            0xC054,
            0x430B, // IXVEVO UCCP headset
            0x430D, // IXVEVO UCCP headset
            0x430A, // IXVEVO UCCP headset
            0x430C, // IXVEVO UCCP headset
            0x92B2,
            0x92B4,
            0x9290,
            0x9217,
            0x92D2,
            0x92D4,
            0x92C6,
            0x92C8,
            0x92D8,
            0x92DA,
        };

        #region LcsDevices

        // List of connected and supported Lens devices.
        private readonly List<Device> serviceDeviceList = new List<Device>();
        /// <summary>
        /// This lock guards every read and write of serviceDeviceList.
        /// </summary>
        private readonly object serviceDeviceListLock = new object();

        /// <summary>
        /// Determines whether the device repository contains at least one device.
        /// </summary>
        /// <returns>true if the repository contains one or more devices; otherwise, false.</returns>
        public bool Any()
        {
            lock (serviceDeviceListLock)
            {
                return serviceDeviceList.Count > 0;
            }
        }

        /// <summary>
        /// Clears all devices from the repository, resetting it to an empty state.
        /// </summary>
        /// <remarks>After calling this method, the repository contains no devices until new devices are
        /// added.</remarks>
        public void Reset()
        {
            lock (serviceDeviceListLock)
            {
                serviceDeviceList.Clear();
            }
        }

        /// <summary>
        /// Retrieves a read-only collection of supported devices.
        /// </summary>
        /// <remarks>The returned collection reflects the current list of supported devices. Modifying the
        /// returned collection is not possible.</remarks>
        /// <returns>An <see cref="IEnumerable{Device}"/> containing the supported devices. The collection is empty if no devices
        /// are currently supported.</returns>
        public IEnumerable<Device> GetDevices()
        {
            lock (serviceDeviceListLock)
            {
                // This returns a copy taken under the lock, so callers can enumerate it without
                // holding the lock. Later changes to the repository do not show up in the returned
                // collection.
                return new List<Device>(serviceDeviceList).AsReadOnly();
            }
        }

        /// <summary>
        /// Updates the collection of available devices with the specified device list and ensures thread-safe access.
        /// </summary>
        /// <remarks>Only devices that are attached, in the correct state, and supported are added to the
        /// collection. The previous device list is cleared before adding new devices. All device properties are logged
        /// at the Information level if logging is enabled.</remarks>
        /// <param name="deviceList">The list of devices to set as available. Cannot be null.</param>
        public void SetDevices(DeviceList deviceList)
        {
            lock (serviceDeviceListLock)
            {
                // The list is rebuilt from scratch, so devices missing from deviceList are dropped
                // even if AddDevice or UpdateDevice added them earlier. Kept entries follow the
                // order of deviceList.
                serviceDeviceList.Clear();
                foreach (var svcDevice in deviceList.Devices)
                {
                    DeviceState deviceState = svcDevice.State;
                    string productName = svcDevice.ProductName;
                    string systemName = svcDevice.SystemName;
                    bool attached = svcDevice.Attached;
                    // Null address and serial are replaced only for logging; IsSupportedDevice
                    // reads the raw properties.
                    string bluetoothAddress = svcDevice.BluetoothAddress ?? "";
                    string serialNumber = svcDevice.SerialNumber ?? "";
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\" btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                            productName, systemName, svcDevice.DeviceId, deviceState, attached, bluetoothAddress, serialNumber);
                    }
                    // This path also requires Attached. A device is kept only when it is attached,
                    // Online and passes IsSupportedDevice, and no de-duplication by DeviceId
                    // happens here.
                    if (attached && (deviceState == DeviceState.Online) && IsSupportedDevice(svcDevice))
                    {
                        serviceDeviceList.Add(svcDevice);
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Device added Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\"",
                                productName, systemName, svcDevice.DeviceId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the device information and adds the device to the service device list if it is in the Ready state and
        /// supported.
        /// </summary>
        /// <remarks>If the device is in the Ready state and supported, it is added to the service device
        /// list. If the device is not supported or not in the Ready state, a log message is written if logging is
        /// enabled. This method is thread-safe.</remarks>
        /// <param name="deviceUpdated">The event containing information about the updated device, including its state, name, description, and
        /// attachment status.</param>
        public void UpdateDevice(DeviceUpdated deviceUpdated)
        {
            lock (serviceDeviceListLock)
            {
                var svcDevice = deviceUpdated.Device;
                DeviceState deviceState = svcDevice.State;
                string productName = svcDevice.ProductName;
                string systemName = svcDevice.SystemName;
                bool attached = svcDevice.Attached;
                string bluetoothAddress = svcDevice.BluetoothAddress ?? "";
                string serialNumber = svcDevice.SerialNumber ?? "";

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Received Device Update Message: Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\"  btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                        productName, systemName, svcDevice.DeviceId, deviceState, attached, bluetoothAddress, serialNumber);
                }

                // Any existing entry for this DeviceId is removed before the state check. A device
                // that goes to a non-Online state or stops being supported therefore leaves the
                // list, and an Online one is never listed twice. The re-add appends, so an updated
                // device moves to the end of the list and changes position relative to the other
                // devices.
                var removed = serviceDeviceList.RemoveAll(item => item.DeviceId == svcDevice.DeviceId);
                if (removed != 0)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation(
                            "Removed {@devicesRemoved} entries on device update from device list for device '{@devItemSystemName}' with id: '{@devItemDeviceId}'.",
                            removed, svcDevice.SystemName, svcDevice.DeviceId);
                    }
                }

                // Only Online devices are re-added; any other state leaves the device out of the
                // list.
                if (deviceState == DeviceState.Online)
                {
                    if (IsSupportedDevice(svcDevice))
                    {
                        serviceDeviceList.Add(svcDevice);
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Device " + svcDevice.SystemName + " is not supported!");
                        }
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"Device {svcDevice.SystemName} is in state {deviceState} which does not allow call control support!");
                    }
                }
            }
        }

        /// <summary>
        /// Handles the addition of a new device and updates the internal device list accordingly.
        /// </summary>
        /// <remarks>If the device is in the Ready state and is supported, it is added to the internal
        /// device list. If the device is not supported or not in the Ready state, a log message is recorded if logging
        /// is enabled. This method is thread-safe.</remarks>
        /// <param name="deviceAttached">The event containing information about the attached device, including its state, name, description, and
        /// attachment status.</param>
        public void AddDevice(DeviceAttached deviceAttached)
        {
            lock (serviceDeviceListLock)
            {
                var svcDevice = deviceAttached.Device;
                DeviceState deviceState = svcDevice.State;
                string productName = svcDevice.ProductName;
                string systemName = svcDevice.SystemName;
                bool attached = svcDevice.Attached;
                string bluetoothAddress = svcDevice.BluetoothAddress ?? string.Empty;
                string serialNumber = svcDevice.SerialNumber ?? string.Empty;
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Received Device Attached Message: Name: \"{@devName}\" SystemName: \"{@devSystemName}\" DeviceId: \"{@devItemDeviceId}\" State: \"{@devState}\" Is Attached: \"{@devAttached}\"  btMacAddress: \"{@btMacAddress}\" serialNumber: \"{@devSerialNumber}\"",
                        productName, systemName, svcDevice.DeviceId, deviceState, attached, bluetoothAddress, serialNumber);
                }

                // This uses the same replace-then-add as UpdateDevice. A repeated attach for a
                // known DeviceId replaces the old entry instead of duplicating it, and the device
                // ends up last in the list.
                var removed = serviceDeviceList.RemoveAll(item => item.DeviceId == svcDevice.DeviceId);
                if (removed != 0)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation(
                            "Removed {@devicesRemoved} entries on device attached from device list for device '{@devItemSystemName}' with id: '{@devItemDeviceId}'.",
                            removed, svcDevice.SystemName, svcDevice.DeviceId);
                    }
                }

                if (deviceState == DeviceState.Online)
                {
                    if (IsSupportedDevice(svcDevice))
                    {
                        serviceDeviceList.Add(svcDevice);
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Information))
                        {
                            logger.LogInformation("Device " + svcDevice.SystemName + " is not supported!");
                        }
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning($"Device {svcDevice.SystemName} is in state {deviceState} which does not allow call control support!");
                    }
                }
            }
        }

        /// <summary>
        /// Removes a device from the list by handling a detach event.
        /// </summary>
        /// <param name="deviceDetached">The detach event containing information about the device to be removed. Cannot be null.</param>
        public void RemoveDevice(DeviceDetached deviceDetached)
        {
            lock (serviceDeviceListLock)
            {
                var devId = deviceDetached.DeviceId;
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Received Device Detached Message - removing from device list DeviceId: \"{@devId}\"", devId);
                }

                // This removes every entry with this DeviceId; an unknown id leaves the list
                // unchanged.
                serviceDeviceList.RemoveAll(item => item.DeviceId == devId);
            }
        }

        #region Static LcsDeviceHelpers

        /// <summary>
        /// Determines whether the specified device is supported by the application.
        /// </summary>
        /// <remarks>A device is considered supported if it is a Bluetooth device or if it has a valid
        /// serial number, VID, and PID matching supported values. For USB devices, the VID must be one of the
        /// recognized manufacturer codes and the PID must be included in the supported list.</remarks>
        /// <param name="device">The device to evaluate. The device's Bluetooth address, serial number, and USB identifiers are used to determine
        /// support status. Cannot be null.</param>
        /// <returns>true if the device is supported; otherwise, false.</returns>
        private static bool IsSupportedDevice(Device device)
        {
            // Any device with a non-empty Bluetooth address is accepted without checking its
            // serial number, VID or PID.
            if (!string.IsNullOrEmpty(device.BluetoothAddress))
            {
                return true;
            }

            // If the device has no BT address it must be a USB device which needs the VID PID details. Ensure these are populated too
            if (string.IsNullOrEmpty(device.SerialNumber))
            {
                return false;
            }

            // Vid and Pid are parsed as plain hex digits. NumberStyles.HexNumber does not accept a
            // "0x" prefix, so "047F" parses to 0x047F (1151), while "0x047F" or null makes the
            // device unsupported.
            if (!int.TryParse(device.Vid, NumberStyles.HexNumber, null, out var vid))
            {
                return false;
            }

            if (!int.TryParse(device.Pid, NumberStyles.HexNumber, null, out var pid))
            {
                return false;
            }

            switch (vid)
            {
                case HpVid:
                case NorsafenVid:
                case ValnenexVid:
                    // One PID set is shared by all three vendor IDs, so a listed PID is accepted
                    // under any of them. For example, PID 0x92B2 passes with VID 0x03F0 and with
                    // VID 0x047F alike.
                    return supportedDevicePids.Contains(pid);
                default:
                    return false;
            }
        }

        #endregion

        #endregion
    }
}
