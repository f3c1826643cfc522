/*
 * Keeps an in-memory, case-insensitive model of directly connected devices, peripherals attached
 * to those devices, and devices hanging off those peripherals, alongside the application, host PC,
 * proxy agent and signed-in user. It turns that model into full state snapshots and one-at-a-time
 * update messages. Notifications, enumeration results, settings reads and parent/child links come
 * in through the public methods. Each change stores a fresh node in allDevices and records its
 * update type in both the pending queue (updates) and the last-seen map (mostRecentUpdate). Ready
 * is set, and the snapshot and update properties stop throwing, only after proxy agent id and
 * version, the application, the enumerated list and (for room systems) the host PC have all
 * arrived. Reset drops disconnected devices and requeues connected ones so they are announced
 * again.
 */
using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.LensMessaging.DeviceData;

internal class LensDeviceDataCollection : ILensDeviceDataCollection
{
    /// <summary>
    /// Every tracked node keyed by device id, ignoring case; a node carries its data, its
    /// DeviceNodeType and, for peripherals and peripheral-attached devices, the id of the node it
    /// hangs off.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceNode> allDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last update type scheduled per device. It survives after the update is dequeued, so Reset
    /// can requeue it and CalculateDeviceInfoState can purge devices whose last type was REMOVED.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> mostRecentUpdate = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending updates, at most one per device, so a second change before draining overwrites the
    /// first: ADDED followed by CHANGED leaves only CHANGED queued.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> updates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parent id to lowercased child ids registered through AddParent; UpdateDevice reads it to add
    /// adapter connections that incoming notifications may omit.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentBag<string>> parentToChildren = new(StringComparer.OrdinalIgnoreCase);
    private string proxyAgentId = string.Empty;
    private string proxyAgentVersion = string.Empty;
    private string proxyAgent = string.Empty;
    /// <summary>
    /// Set only by AddEnumeratedDevices and not cleared by Reset, so the enumerated list is applied
    /// once per instance.
    /// </summary>
    private bool deviceListReceived;
    /// <summary>
    /// When set, readiness also requires a host PC, and Device nodes gain a connection to the host
    /// PC in outgoing data.
    /// </summary>
    private bool isRoomSystem;
    private DeviceInfoStateEntityData? application;
    private DeviceInfoStateEntityData? hostPc;
    /// <summary>
    /// Auth connection for the signed-in user; it becomes the application's only connection in
    /// snapshots.
    /// </summary>
    private Connection? userConnection;

    /// <summary>
    /// Set by CheckReadiness once all required identity and device data is present, and cleared
    /// only by Reset, so callers can wait on it before reading state.
    /// </summary>
    public ManualResetEventSlim Ready { get; } = new();

    /// <summary>
    /// Rebuilt on every read; throws until ready and, as a side effect, removes devices whose last
    /// scheduled update was REMOVED.
    /// </summary>
    public List<DeviceInfoStateEntityData> DeviceInfoStateData => CalculateDeviceInfoState();

    public DeviceInfoUpdateData NextDeviceInfoUpdate
    {
        get
        {
            // Each read dequeues one pending update; it yields null when nothing is queued or the
            // device is no longer stored.
            ThrowIfNotReady();
            return CalculateNextDeviceInfoUpdate();
        }
    }

    public DeviceInfoStateEntityData? GetDevice(string deviceId)
    {
        // Only plain Device nodes are returned; peripherals and their attached devices give null
        // even when stored under that id.
        if (allDevices.TryGetValue(deviceId, out DeviceNode? node) && node.Type == DeviceNodeType.Device)
        {
            return node.Data;
        }

        return null;
    }

    public IEnumerable<DeviceInfoStateEntityData> GetApplicationAndConnectedDevices()
    {
        // Takes every node type, connected or not, without the readiness check, then appends the
        // application if one is set.
        var result = allDevices.Values.Select(node => node.Data).ToList();

        if (application != null)
        {
            result.Add(application);
        }

        return result;
    }

    public void Reset()
    {
        // Ready is cleared first so waiters block until proxy agent, application and host PC are
        // supplied again; isRoomSystem, userConnection and parentToChildren are kept.
        Ready.Reset();
        proxyAgent = string.Empty;
        proxyAgentId = string.Empty;
        proxyAgentVersion = string.Empty;
        application = null;
        hostPc = null;

        List<string> devicesToBeDeleted = [];
        foreach ((string deviceId, DeviceNode node) in allDevices)
        {
            // Disconnected nodes are dropped from all three maps; removal from allDevices and
            // updates happens after the loop, from the collected ids.
            if (!node.Data.Connected)
            {
                devicesToBeDeleted.Add(deviceId);
                mostRecentUpdate.TryRemove(deviceId, out _);
            }
            else
            {
                // Connected nodes get their last update type queued again, so a device last sent
                // as ADDED is queued as ADDED and re-announced after the reset.
                if (mostRecentUpdate.TryGetValue(deviceId, out string? dataType))
                {
                    updates[deviceId] = dataType;
                }
            }
        }

        foreach (string deviceId in devicesToBeDeleted)
        {
            allDevices.TryRemove(deviceId, out _);
            updates.TryRemove(deviceId, out _);
        }
    }

    public void SetAsRoomSystem()
    {
        isRoomSystem = true;
    }

    public void AddProxyAgent(string name, string id, string version)
    {
        proxyAgent = name;
        // The id is lowercased before storage; readiness needs a non-blank id and version, while
        // the name is not checked.
        proxyAgentId = id.ToLower();
        proxyAgentVersion = version;
        CheckReadiness();
    }

    public void AddApplication(DeviceInfoStateEntityData applicationData)
    {
        // The application is kept without capabilities, connections or device-specific info and is
        // forced to connected; its lowercased id is the target of every application connection
        // built later.
        application = applicationData with
        {
            DeviceId = applicationData.DeviceId.ToLower(),
            Capabilities = [],
            Connections = [],
            DeviceSpecificInfo = new DeviceSpecificInfo(),
            Connected = true,
        };

        CheckReadiness();
    }

    public void AddHostPc(DeviceInfoStateEntityData hostPcData)
    {
        // Unlike the application, the host PC keeps its DeviceSpecificInfo, which
        // CalculateHostPcData later copies.
        hostPc = hostPcData with
        {
            DeviceId = hostPcData.DeviceId.ToLower(),
            Capabilities = [],
            Connections = [],
            Connected = true,
        };

        CheckReadiness();
    }

    public void AddUserInfo(string subject, string mail, string userName, string fullName)
    {
        // A null or empty subject clears any previous user connection; user info plays no part in
        // readiness.
        if (string.IsNullOrEmpty(subject))
        {
            userConnection = null;
            return;
        }

        // Becomes the single connection in the application snapshot, with From filled in by
        // CalculateApplicationConnections.
        userConnection = new Connection
        {
            Connected = true,
            To = subject,
            Mail = mail,
            FullName = fullName,
            UserName = userName,
            Protocol = "auth",
            TargetEntityType = "user",
            Stats = new DeviceConnectionStats { Type = "auth" },
        };
    }

    public void UpdateDevice(DeviceInfoStateEntityData device, string updateType)
    {
        bool isUpdateAvailable = device.IsUpdateAvailable;
        string updateVersion = device.UpdateVersion;

        // A CHANGED notification with a blank update version keeps the stored DFU fields; for
        // example, stored true and "2.0" with an incoming blank version stays true and "2.0".
        // ADDED and REMOVED take the incoming values as they are.
        if (updateType == "CHANGED" && updateVersion.IsNullOrWhitespace()
            && allDevices.TryGetValue(device.DeviceId, out DeviceNode? existing))
        {
            isUpdateAvailable = existing.Data.IsUpdateAvailable;
            updateVersion = existing.Data.UpdateVersion;
        }

        // Connected is derived from the update type: ADDED gives true, CHANGED gives true unless
        // State is DISCONNECTED, and REMOVED or any other type gives false.
        DeviceInfoStateEntityData updatedDevice = device with
        {
            Capabilities = [],
            Connections = device.Connections,
            IsUpdateAvailable = isUpdateAvailable,
            UpdateVersion = updateVersion,
            // Reset connected flag since the message handler always sends it as false.
            Connected = updateType switch
            {
                "ADDED" => true,
                "CHANGED" => device.State != DeviceState.DISCONNECTED,
                _ => false,
            },
        };

        // Notifications from Lens don't always carry hierarchy data - manually add them
        if (parentToChildren.TryGetValue(device.DeviceId, out ConcurrentBag<string>? childIds))
        {
            // One adapter connection is added for each registered child, carrying the parent's
            // derived connected flag, unless a connection to that exact child id (compared with
            // ==) is already present.
            foreach (string childId in childIds)
            {
                var childParentConnection = new Connection
                {
                    Connected = updatedDevice.Connected,
                    From = device.DeviceId,
                    To = childId,
                    TargetEntityType = "device",
                    Type = "adapter",
                };

                if (!updatedDevice.Connections.Any(c => c.To == childParentConnection.To))
                {
                    updatedDevice.Connections.Add(childParentConnection);
                }
            }
        }

        // The result is stored as a Device node whatever the id held before, so any previous
        // parent link on that node is replaced.
        ScheduleDeviceUpdate(updatedDevice, updateType);

        if (!updatedDevice.Connected)
        {
            // A disconnect is passed down with the same update type to peripherals pointing at
            // this device, and from them to the devices attached to those peripherals.
            CascadeDisconnectToPeripherals(device.DeviceId, updateType);
        }
    }

    public void UpdatePeripheral(DeviceAttachedPeripheral device, string parentDeviceId, bool isRemoved)
    {
        // The MAC address is the peripheral's id, falling back to the serial number; when both are
        // blank the notification is ignored.
        string peripheralDeviceId = device.DeviceInfo.MacAddress.IsNullOrWhitespace()
            ? device.DeviceInfo.SerialNumber
            : device.DeviceInfo.MacAddress;

        if (peripheralDeviceId.IsNullOrWhitespace())
        {
            return;
        }

        // A peripheral reporting its parent's own id is skipped, because storing it would
        // overwrite the parent's Device node under the same key.
        if (peripheralDeviceId.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Link names map to protocols: "IP LLN" becomes IP, "A2B" stays A2B, and anything else
        // becomes Unknown.
        string protocol = device.Connection switch
        {
            "IP LLN" => "IP",
            "A2B" => "A2B",
            _ => "Unknown",
        };
        // A peripheral counts as connected only with status "connected" and no removal flag.
        bool connected = device.Status == "connected" && !isRemoved;

        // REMOVED takes precedence; ADDED is chosen only for a connected peripheral not yet
        // stored; everything else, including a disconnected peripheral seen for the first time, is
        // CHANGED.
        string updateType = "CHANGED";
        if (isRemoved)
        {
            updateType = "REMOVED";
        }
        else if (connected && !allDevices.ContainsKey(peripheralDeviceId))
        {
            updateType = "ADDED";
        }

        // A removed peripheral keeps no connections, so later cascades that look for connections
        // to its parent no longer match it.
        var peripheralNode = new DeviceInfoStateEntityData
        {
            DeviceType = device.DeviceType,
            DeviceId = peripheralDeviceId,
            ProductName = device.DeviceInfo.ProductName,
            DeviceName = device.DeviceInfo.SystemName,
            SoftwareVersion = device.DeviceInfo.SoftwareVersion,
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                MacAddress = device.DeviceInfo.MacAddress,
                GenesSerialNumber = device.DeviceInfo.SerialNumber,
                ComponentVersions = new ComponentVersions(),
            },
            ConnectionTypeToHostPc = protocol,
            State = connected ? DeviceState.CONNECTED : DeviceState.DISCONNECTED,
            Connected = connected,
            Connections = isRemoved
                ? []
                :
                [
                    new Connection
                    {
                        Connected = connected,
                        From = peripheralDeviceId,
                        To = parentDeviceId,
                        Protocol = protocol,
                        TargetEntityType = "device",
                        Stats = new DeviceConnectionStats(),
                    },
                ],
        };

        // The node is overwritten and remembers its parent id; the update is queued with the type
        // chosen above.
        allDevices[peripheralDeviceId] = new DeviceNode(peripheralNode, DeviceNodeType.Peripheral, parentDeviceId);
        ScheduleUpdate(peripheralDeviceId, updateType);

        if (connected)
        {
            // Attached devices are stored and queued with the peripheral's update type, so an
            // ADDED peripheral announces them as ADDED even if they were already known.
            var peripheralAttachedDevices = GetPeripheralAttachedDevices(device, peripheralDeviceId, connected);
            foreach (DeviceInfoStateEntityData attachedDevice in peripheralAttachedDevices)
            {
                allDevices[attachedDevice.DeviceId] = new DeviceNode(attachedDevice, DeviceNodeType.PeripheralAttached, peripheralDeviceId);
                ScheduleUpdate(attachedDevice.DeviceId, updateType);
            }
        }
        else
        {
            // Without a connected peripheral there is nothing new to attach; devices already
            // attached to it are marked disconnected instead.
            CascadeDisconnectToPeripheralAttached(peripheralDeviceId, updateType);
        }
    }

    /// <summary>
    /// Builds one node per entry in the peripheral's connected-devices list, with the serial number
    /// as id and a single connection to the peripheral; a null list gives an empty result, and
    /// entries without a serial are skipped. Callers here only pass connected as true.
    /// </summary>
    private List<DeviceInfoStateEntityData> GetPeripheralAttachedDevices(DeviceAttachedPeripheral device, string deviceId, bool connected)
    {
        var result = new List<DeviceInfoStateEntityData>();
        if (device.DeviceInfo.ConnectedDevices == null)
        {
            return result;
        }

        foreach (PeripheralConnectedDevice connectedDevice in device.DeviceInfo.ConnectedDevices)
        {
            if (connectedDevice.SerialNumber.IsNullOrWhitespace())
                continue;

            var node = new DeviceInfoStateEntityData
            {
                DeviceType = connectedDevice.DeviceType,
                DeviceId = connectedDevice.SerialNumber,
                ProductName = connectedDevice.ProductName,
                DeviceName = connectedDevice.SystemName,
                SoftwareVersion = connectedDevice.SoftwareVersion,
                State = connected ? DeviceState.CONNECTED : DeviceState.DISCONNECTED,
                Connected = connected,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    GenesSerialNumber = connectedDevice.SerialNumber,
                    ComponentVersions = new ComponentVersions(),
                },
                Connections =
                [
                    new Connection
                    {
                        Connected = connected,
                        From = connectedDevice.SerialNumber,
                        To = deviceId,
                        Protocol = connectedDevice.ConnectionType,
                        TargetEntityType = "device",
                        Stats = new DeviceConnectionStats(),
                    },
                ],
            };

            result.Add(node);
        }

        return result;
    }

    public bool TryUpdateConnectedDeviceDfuInformation(string deviceId, bool isUpdateAvailable, string updateVersion)
    {
        // Returns false, changing nothing, unless the id is a stored Device node that is currently
        // connected.
        if (!allDevices.TryGetValue(deviceId, out DeviceNode? node)
            || node.Type != DeviceNodeType.Device
            || !node.Data.Connected)
        {
            return false;
        }

        // Only the DFU fields change; the stored connections and connected flag are kept and the
        // change is queued as CHANGED.
        DeviceInfoStateEntityData updatedDevice = node.Data with
        {
            IsUpdateAvailable = isUpdateAvailable,
            UpdateVersion = updateVersion,
        };

        ScheduleDeviceUpdate(updatedDevice, "CHANGED");
        return true;
    }

    /// <summary>
    /// Stores <paramref name="device"/> directly as a <see cref="DeviceNodeType.Device"/> node (overwriting any
    /// existing entry) and schedules a <c>DeviceInfoUpdateData</c> event. Connections are NOT modified — they are
    /// already set by the caller before this method is invoked.
    /// </summary>
    private void ScheduleDeviceUpdate(DeviceInfoStateEntityData device, string updateType)
    {
        // Overwriting with a Device node also clears any parent id the previous node held.
        allDevices[device.DeviceId] = new DeviceNode(device, DeviceNodeType.Device);
        ScheduleUpdate(device.DeviceId, updateType);
    }

    public void AddEnumeratedDevices(DevicesEnumerated devicesEnumerated)
    {
        // Only the first enumerated list is applied; later ones are ignored for the life of the
        // instance.
        if (deviceListReceived)
        {
            return;
        }

        foreach (LensControlService.Utilities.DeviceData device in devicesEnumerated.DevicesProperties)
        {
            // The connected flag follows the enumerated Attached value; device name is filled from
            // the product name, and fields the enumeration lacks are set to empty strings or fixed
            // values.
            var deviceInfoStateData = new DeviceInfoStateEntityData
            {
                HardwareModel = string.Empty,
                DeviceType = string.Empty,
                DeviceId = device.LensDeviceId,
                ProductId = device.LensProductId,
                ProductName = device.ProductName,
                DeviceName = device.ProductName,
                Manufacturer = device.ManufacturerName,
                VendorId = device.Vid,
                SoftwareVersion = device.FirmwareVersion,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    BuildCode = device.BuildCode,
                    ComponentVersions = new ComponentVersions
                    {
                        Base = device.FirmwareComponents.Base,
                        Bluetooth = device.FirmwareComponents.Bluetooth,
                        Headset = device.FirmwareComponents.Headset,
                        Pic = device.FirmwareComponents.Pic,
                        Tuning = device.FirmwareComponents.Tuning,
                        Usb = device.FirmwareComponents.Usb,
                    },
                    GenesSerialNumber = device.SerialNumber,
                    HeadsetType = "0",
                    ModelId = device.Pid,
                    TattooSerialNumber = device.TattooSerialNumber,
                    Type = string.Empty,
                    VersionHash = string.Empty,
                    MacAddress = device.MacAddress,
                },
                Capabilities = [],
                Connections = [],
                Connected = device.Attached,
            };

            // Enumerated devices are stored without queuing an update, so they appear in snapshots
            // but produce update messages only after a later change.
            allDevices[deviceInfoStateData.DeviceId] = new DeviceNode(deviceInfoStateData, DeviceNodeType.Device);
        }

        deviceListReceived = true;
        CheckReadiness();
    }

    private void ThrowIfNotReady()
    {
        // Readiness is evaluated again here, so a call can also set Ready if the last missing
        // piece arrived in the meantime.
        if (!CheckReadiness())
        {
            throw new InvalidOperationException("Collection is not ready yet!");
        }
    }

    private bool CheckReadiness()
    {
        // For example, a room system with proxy agent, application and device list but no host PC
        // stays not ready.
        bool ready = !string.IsNullOrWhiteSpace(proxyAgentId)
                     && !string.IsNullOrWhiteSpace(proxyAgentVersion)
                     && application != null
                     && deviceListReceived;

        if (isRoomSystem)
        {
            ready &= hostPc != null;
        }

        // Ready is only ever set here; a later loss of data does not clear it, only Reset does.
        if (ready)
        {
            Ready.Set();
        }

        return ready;
    }

    /// <summary>
    /// Snapshot order is application, then host PC for room systems, then every stored node with
    /// parent connections appended.
    /// </summary>
    private List<DeviceInfoStateEntityData> CalculateDeviceInfoState()
    {
        ThrowIfNotReady();

        var result = new List<DeviceInfoStateEntityData>();
        var applicationData = CalculateApplicationData();
        if (applicationData != null)
        {
            result.Add(applicationData);
        }

        if (isRoomSystem)
        {
            var hostPcData = CalculateHostPcData();
            if (hostPcData != null)
            {
                result.Add(hostPcData);
            }
        }

        // Devices whose last scheduled update was REMOVED are dropped from allDevices before the
        // snapshot; the matches are copied to a list first, and their mostRecentUpdate entries
        // stay.
        foreach ((string deviceId, _) in mostRecentUpdate.Where(kvp => kvp.Value == "REMOVED").ToList())
        {
            allDevices.TryRemove(deviceId, out _);
        }

        result.AddRange(allDevices.Values.Select(ApplyMetadataAndConnections));

        return result;
    }

    private DeviceInfoUpdateData? CalculateNextDeviceInfoUpdate()
    {
        // Takes whichever key the dictionary yields first, so order among pending devices is not
        // defined; TryRemove guards against another reader taking the same entry.
        string? deviceId = updates.Keys.FirstOrDefault();
        if (deviceId == null || !updates.TryRemove(deviceId, out string? updateType))
        {
            return null;
        }

        if (!allDevices.TryGetValue(deviceId, out DeviceNode? node))
        {
            return null;
        }

        DeviceInfoStateEntityData? device = node.Data;

        // Outgoing connections are the stored ones plus a link to the application and, for Device
        // nodes in a room system, a link to the host PC; the stored node itself is not modified.
        List<Connection> updatedConnections = new(device.Connections)
        {
            // Add connections to parent entities
            CreateApplicationConnection(device.DeviceId, device.Connected),
        };

        if (isRoomSystem && node.Type == DeviceNodeType.Device)
        {
            updatedConnections.Add(CreateHostPcConnection(device.DeviceId, device.Connected, device.ConnectionTypeToHostPc));
        }

        return new DeviceInfoUpdateData
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            DeviceId = device.DeviceId,
            VendorId = device.VendorId,
            DeviceType = device.DeviceType,
            Manufacturer = device.Manufacturer,
            ProductId = device.ProductId,
            ProductName = device.ProductName,
            DeviceName = device.DeviceName,
            SoftwareVersion = device.SoftwareVersion,
            IsUpdateAvailable = device.IsUpdateAvailable,
            UpdateVersion = device.UpdateVersion,
            UpdateType = updateType,
            Capabilities = [],
            Connections = updatedConnections,
            DeviceSpecificInfo = device.DeviceSpecificInfo != null ? new DeviceSpecificInfo(device.DeviceSpecificInfo) : null,
            Connected = device.Connected,
        };
    }

    private DeviceInfoStateEntityData? CalculateApplicationData()
    {
        if (application == null)
        {
            return null;
        }

        // The application snapshot carries proxy agent identity, the user connection as its only
        // connection, no device-specific info and no capabilities.
        var result = application with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = CalculateApplicationConnections(),
            DeviceSpecificInfo = null,
            Capabilities = [],
        };

        return result;
    }

    private DeviceInfoStateEntityData? CalculateHostPcData()
    {
        if (hostPc == null)
        {
            return null;
        }

        // The host PC's single connection always points at the application and is marked
        // connected.
        DeviceInfoStateEntityData result = hostPc with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            // Komet expects exactly one connection
            Connections =
            [
                new Connection
                {
                    Connected = true,
                    From = hostPc?.DeviceId,
                    To = application?.DeviceId,
                    TargetEntityType = "application",
                },
            ],
            DeviceSpecificInfo = new DeviceSpecificInfo(hostPc?.DeviceSpecificInfo),
            Capabilities = [],
        };

        return result;
    }

    private List<Connection> CalculateApplicationConnections()
    {
        // Holds at most one entry, the user connection when one is set.
        var result = new List<Connection>();

        if (userConnection != null)
        {
            // A with-copy of the stored user connection gets the application's id as From, leaving
            // userConnection itself unchanged.
            Connection copy = userConnection with { From = application?.DeviceId, Stats = userConnection.Stats };
            result.Add(copy);
        }

        return result;
    }

    public void SendDeviceInfoUpdateMessageWithUpdatedSettings(DeviceSettingsRead settingList, string lensDeviceId)
    {
        // An empty settings list, or an id that is not a stored Device node, produces no update.
        if (!settingList.Settings.Any())
        {
            // no settings so no changes; don't send anything
            return;
        }

        DeviceInfoStateEntityData? deviceData = GetDevice(lensDeviceId);
        if (deviceData == null)
        {
            // can't find matching device; no action
            return;
        }

        string? softwareVersion = GetSettingStringValue(settingList, "Device Info Version SW");
        string? deviceIpAddress = GetSettingStringValue(settingList, LensControlService.Utilities.DeviceStructures.DevicePropertyNames.Ipv4AddrPropName);

        // Blank setting values fall back to the stored values, so a read without a version or IP
        // cannot clear them.
        softwareVersion = string.IsNullOrWhiteSpace(softwareVersion) ? deviceData.SoftwareVersion : softwareVersion;
        deviceIpAddress = string.IsNullOrWhiteSpace(deviceIpAddress) ? deviceData.DeviceSpecificInfo?.Ipv4Address : deviceIpAddress;

        // Nothing is sent when both version and IP match what is stored; for example, version
        // "1.2" equal to the stored one with no IP setting returns here.
        if (deviceData.SoftwareVersion == softwareVersion)
        {
            if (deviceData.DeviceSpecificInfo?.Ipv4Address == deviceIpAddress)
            {
                // nothing that we're interested in has changed; proceed no further
                return;
            }
        }

        // merge new data with existing

        var updatedDeviceData = deviceData with
        {
            SoftwareVersion = string.IsNullOrWhiteSpace(softwareVersion) ? deviceData.SoftwareVersion : softwareVersion,
            DeviceSpecificInfo = deviceData.DeviceSpecificInfo != null
                ? deviceData.DeviceSpecificInfo with
                {
                    Ipv4Address = string.IsNullOrWhiteSpace(deviceIpAddress) ? deviceData.DeviceSpecificInfo.Ipv4Address : deviceIpAddress,
                }
                : null,
        };

        // Sent as CHANGED through UpdateDevice, which derives the connected flag from State, keeps
        // DFU data and re-adds adapter connections.
        UpdateDevice(updatedDeviceData, "CHANGED");
    }

    private static string? GetSettingStringValue(DeviceSettingsRead settingsList, string prop)
    {
        // Setting names match ignoring case; the first match wins, and a missing setting yields
        // null.
        return settingsList.Settings
            .FirstOrDefault(s => string.Equals(s.Name, prop, StringComparison.InvariantCultureIgnoreCase))
            ?.ValueString;
    }

    public void ChangeConnectionState(bool connected)
    {
        // When connecting, Device nodes with no connected connection are skipped; when
        // disconnecting, every Device node goes through UpdateDevice as CHANGED.
        foreach (DeviceNode node in allDevices.Values.Where(n => n.Type == DeviceNodeType.Device))
        {
            DeviceInfoStateEntityData? device = node.Data;
            if (connected && !device.Connections.Any(c => c.Connected))
                continue;

            UpdateDevice(device with { Connected = connected }, "CHANGED");
        }
    }

    public void AddParent(string childDeviceId, string parentDeviceId)
    {
        // Both ids are lowercased, matching the lowercased ids stored for the proxy agent,
        // application and host PC.
        childDeviceId = childDeviceId.ToLower();
        parentDeviceId = parentDeviceId.ToLower();

        // The bag for a parent is created on first use; a child already listed is not added twice.
        ConcurrentBag<string> childIds = parentToChildren.GetOrAdd(parentDeviceId, _ => []);
        if (!childIds.Contains(childDeviceId))
        {
            childIds.Add(childDeviceId);
        }
    }

    public void RemoveParent(string childDeviceId)
    {
        childDeviceId = childDeviceId.ToLower();
        // The bag of each parent listing the child is replaced by a new bag without it; parents
        // left with empty bags stay in the map.
        foreach (string parentDeviceId in parentToChildren.Keys)
        {
            if (!parentToChildren.TryGetValue(parentDeviceId, out ConcurrentBag<string>? childIds))
            {
                continue;
            }

            if (childIds.Contains(childDeviceId))
            {
                parentToChildren[parentDeviceId] = new ConcurrentBag<string>(childIds.Where(c => c != childDeviceId));
            }
        }
    }

    private Connection CreateApplicationConnection(string fromDeviceId, bool connected)
    {
        // Target is the application's id, or null when no application is set.
        return new Connection
        {
            Connected = connected,
            From = fromDeviceId,
            To = application?.DeviceId,
            TargetEntityType = "application",
            Stats = new DeviceConnectionStats(),
        };
    }

    private Connection CreateHostPcConnection(string fromDeviceId, bool connected, string protocol)
    {
        // The host PC protocol is used both on the connection and as the connection stats type.
        return new Connection
        {
            Connected = connected,
            From = fromDeviceId,
            To = hostPc?.DeviceId,
            TargetEntityType = "device",
            Protocol = protocol,
            Stats = new DeviceConnectionStats { Type = protocol },
        };
    }

    private void ScheduleUpdate(string deviceId, string updateType)
    {
        // The pending entry is drained by CalculateNextDeviceInfoUpdate, while the last-seen entry
        // stays for Reset and the REMOVED purge.
        updates[deviceId] = updateType;
        mostRecentUpdate[deviceId] = updateType;
    }

    private void CascadeDisconnectToPeripherals(string parentDeviceId, string updateType)
    {
        // Peripherals are matched by any connection pointing at the parent, ignoring case; the
        // matches are copied to a list because the loop writes back into allDevices.
        foreach (DeviceNode node in allDevices.Values.Where(n => n.Type == DeviceNodeType.Peripheral
                     && n.Data.Connections.Any(c => c.To.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            DeviceInfoStateEntityData oldD = node.Data;
            // All connections are replaced by one disconnected link to the parent that keeps the
            // protocol of the old link, so a reconnect notification has to rebuild the
            // connections.
            DeviceInfoStateEntityData cascadedD = oldD with
            {
                Connected = false,
                Connections =
                [
                    new Connection
                    {
                        Connected = false,
                        From = oldD.DeviceId,
                        To = parentDeviceId,
                        Protocol = oldD.Connections
                            .FirstOrDefault(c => c.To.Equals(parentDeviceId, StringComparison.OrdinalIgnoreCase))?.Protocol,
                        TargetEntityType = "device",
                        Stats = new DeviceConnectionStats(),
                    },
                ],
            };
            allDevices[cascadedD.DeviceId] = new DeviceNode(cascadedD, DeviceNodeType.Peripheral, parentDeviceId);
            ScheduleUpdate(cascadedD.DeviceId, updateType);
            // Each disconnected peripheral passes the disconnect on to its own attached devices
            // with the same update type.
            CascadeDisconnectToPeripheralAttached(cascadedD.DeviceId, updateType);
        }
    }

    private void CascadeDisconnectToPeripheralAttached(string peripheralDeviceId, string updateType)
    {
        // Same pattern one level down: devices attached to the peripheral are matched by a
        // connection pointing at it, copied to a list, then overwritten.
        foreach (DeviceNode node in allDevices.Values.Where(n => n.Type == DeviceNodeType.PeripheralAttached
                     && n.Data.Connections.Any(c => c.To.Equals(peripheralDeviceId, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            DeviceInfoStateEntityData oldD = node.Data;
            DeviceInfoStateEntityData cascadedD = oldD with
            {
                Connected = false,
                Connections =
                [
                    new Connection
                    {
                        Connected = false,
                        From = oldD.DeviceId,
                        To = peripheralDeviceId,
                        Protocol = oldD.Connections
                            .FirstOrDefault(c => c.To.Equals(peripheralDeviceId, StringComparison.OrdinalIgnoreCase))?.Protocol,
                        TargetEntityType = "device",
                        Stats = new DeviceConnectionStats(),
                    },
                ],
            };
            allDevices[cascadedD.DeviceId] = new DeviceNode(cascadedD, DeviceNodeType.PeripheralAttached, peripheralDeviceId);
            ScheduleUpdate(cascadedD.DeviceId, updateType);
        }
    }

    /// <summary>
    /// Builds the messaging output <see cref="DeviceInfoStateEntityData"/> for a node by appending
    /// application and host-pc connections.
    /// </summary>
    private DeviceInfoStateEntityData ApplyMetadataAndConnections(DeviceNode node)
    {
        DeviceInfoStateEntityData data = node.Data;
        List<Connection> updatedConnections = new(data.Connections)
        {
            // Add connections to parent entities
            CreateApplicationConnection(data.DeviceId, data.Connected),
        };

        if (isRoomSystem && node.Type == DeviceNodeType.Device)
        {
            updatedConnections.Add(CreateHostPcConnection(data.DeviceId, data.Connected, data.ConnectionTypeToHostPc));
        }

        var updatedData = data with
        {
            ProxyAgent = proxyAgent,
            ProxyAgentId = proxyAgentId,
            ProxyAgentVersion = proxyAgentVersion,
            Connections = updatedConnections,
        };

        return updatedData;
    }
}
