/*
 * Builds and copies the device-info records sent through lens messaging, and formats them as text.
 * The DeviceData constructor maps one locally known device into a DeviceInfoStateEntityData. It
 * lower-cases the device id and adds peer links for a paired earbud and a charge case.
 * DeviceInfoStateData groups many such entities. DeviceInfoUpdateData carries an overlapping field
 * set for update messages. Each record's ToString and PrintMembers write its base fields first,
 * then its own.
 */
using System.Collections.Concurrent;
using System.Text;

using LensControlService.Utilities;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Device snapshot record whose copy constructor also backs with-expressions. Its Connections
    /// and AdditionalViaDevices start as empty lists rather than null.
    /// </summary>
    public record DeviceInfoStateEntityData : ProxyAgentData
    {
        public DeviceInfoStateEntityData() { }
        /// <summary>
        /// Copies scalar fields directly. Connections is deep-copied and the string lists are
        /// copied into new lists, so changing a copy's lists leaves the source untouched.
        /// DeviceSpecificInfo is still shared by reference.
        /// </summary>
        public DeviceInfoStateEntityData(DeviceInfoStateEntityData other) : base(other)
        {
            HardwareModel = other.HardwareModel;
            DeviceType = other.DeviceType;
            DeviceId = other.DeviceId;
            ProductId = other.ProductId;
            ProductName = other.ProductName;
            DeviceName = other.DeviceName;
            Manufacturer = other.Manufacturer;
            VendorId = other.VendorId;
            SoftwareVersion = other.SoftwareVersion;
            IsUpdateAvailable = other.IsUpdateAvailable;
            UpdateVersion = other.UpdateVersion;
            Connected = other.Connected;
            State = other.State;
            ConnectionTypeToHostPc = other.ConnectionTypeToHostPc;

            // The null checks keep the property initializers' values when the source list is null:
            // Connections and AdditionalViaDevices become empty, while Capabilities and
            // DeviceSpecificInfo stay null.
            if (other.DeviceSpecificInfo != null) { DeviceSpecificInfo = other.DeviceSpecificInfo; }
            if (other.Connections != null) { Connections = [.. other.Connections.Select(c => new Connection(c))]; }
            if (other.Capabilities != null) { Capabilities = [.. other.Capabilities.Select(c => c)]; }
            if (other.AdditionalViaDevices != null) { AdditionalViaDevices = [.. other.AdditionalViaDevices.Select(d => d)]; }
        }

        /// <summary>
        /// Maps a DeviceData into the entity. IsUpdateAvailable, UpdateVersion, Connected and
        /// Capabilities are not set, so they stay false or null. HardwareModel, DeviceType, Type
        /// and VersionHash are set to empty strings, and HeadsetType to "0".
        /// </summary>
        public DeviceInfoStateEntityData(DeviceData deviceData, ConcurrentDictionary<string, string> lensDeviceIds)
        {
            HardwareModel = string.Empty;
            DeviceType = string.Empty;
            // The id is lower-cased, as are both ends of every peer connection, so ids match
            // whatever the original casing was.
            DeviceId = deviceData.LensDeviceId.ToLower();
            ProductId = deviceData.LensProductId;
            ProductName = deviceData.ProductName;
            // DeviceName is filled from ProductName because DeviceData supplies no separate name.
            DeviceName = deviceData.ProductName;
            Manufacturer = deviceData.ManufacturerName;
            VendorId = deviceData.Vid;
            SoftwareVersion = deviceData.FirmwareVersion;
            // Replaces the "USB" default with whatever DeviceData reports, even a null value.
            ConnectionTypeToHostPc = deviceData.DeviceConnectionTypeToHostPc;
            DeviceSpecificInfo = new DeviceSpecificInfo
            {
                BuildCode = deviceData.BuildCode,
                ComponentVersions = new ComponentVersions
                {
                    Base = deviceData.FirmwareComponents.Base,
                    Bluetooth = deviceData.FirmwareComponents.Bluetooth,
                    Headset = deviceData.FirmwareComponents.Headset,
                    Pic = deviceData.FirmwareComponents.Pic,
                    Tuning = deviceData.FirmwareComponents.Tuning,
                    Usb = deviceData.FirmwareComponents.Usb
                },
                GenesSerialNumber = deviceData.SerialNumber,
                HeadsetType = "0",
                ModelId = deviceData.Pid,
                TattooSerialNumber = deviceData.TattooSerialNumber,
                Type = string.Empty,
                VersionHash = string.Empty,
                MacAddress = deviceData.MacAddress,
                Color = deviceData.ColorCode,
                FormFactor = deviceData.PrimaryEarbudSide.ToString(),

            };

            // Connections is computed from deviceData, so it needs the lower-cased id and State
            // from the same source.
            Connections = CalculatePeerConnections(deviceData, lensDeviceIds);
            State = deviceData.State;
        }

        /// <summary>
        /// Adds a link from the device to its charge case only when one is known. The link is
        /// always marked not connected, whatever the device state.
        /// </summary>
        private static void AddChargeCaseConnection(DeviceData deviceData, PeerDevices peerDevices, ConcurrentDictionary<string, string> lensDeviceIds, List<Connection> connections)
        {
            if (peerDevices.ChargeCase != null)
            {
                connections.Add(new Connection
                {
                    From = deviceData.LensDeviceId.ToLower(),
                    To = peerDevices.ChargeCase.GenesSerialNumber.ToLower(),
                    TargetEntityType = "device",
                    Connected = false,
                    Type = "peer"
                });
            }
        }

        /// <summary>
        /// Adds one peer link with both ids lower-cased. Any state other than Offline counts as
        /// connected.
        /// </summary>
        private static void AddPeerConnection(string from, string to, DeviceState state, List<Connection> connections)
        {
            connections.Add(new Connection
            {
                From = from.ToLower(),
                To = to.ToLower(),
                TargetEntityType = "device",
                Connected = state != DeviceState.Offline,
                Type = "peer"
            });
        }

        /// <summary>
        /// Returns zero to two links, earbud first and then charge case. For example, device "ABC"
        /// with earbud "E1" in state Offline yields one link, "abc" to "e1", with Connected false.
        /// </summary>
        private static List<Connection> CalculatePeerConnections(DeviceData deviceData, ConcurrentDictionary<string, string> lensDeviceIds)
        {
            var connections = new List<Connection>();
            var peerDevices = deviceData.PeerDevices;
            // Having no peer devices gives an empty list, not null, so Connections is never null
            // after this constructor runs.
            if (peerDevices is null) { return connections; }

            if (peerDevices.Earbud != null) { AddPeerConnection(deviceData.LensDeviceId, peerDevices.Earbud.GenesSerialNumber, deviceData.State, connections); }
            AddChargeCaseConnection(deviceData, peerDevices, lensDeviceIds, connections);
            return connections;
        }

        /// <summary>
        /// Produces the usual record text shape, "DeviceInfoStateEntityData { members }", built
        /// from PrintMembers.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("DeviceInfoStateEntityData");
            stringBuilder.Append(" { ");
            // PrintMembers here always returns true, so a space always goes before the closing
            // brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends the base record's members first, then a comma separator only if the base wrote
        /// any, then this record's fields in a fixed order.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("HardwareModel = ");
            builder.Append((object?)HardwareModel);
            builder.Append(", DeviceType = ");
            builder.Append((object?)DeviceType);
            builder.Append(", DeviceId = ");
            builder.Append((object?)DeviceId);
            builder.Append(", ProductId = ");
            builder.Append((object?)ProductId);
            builder.Append(", ProductName = ");
            builder.Append((object?)ProductName);
            builder.Append(", DeviceName = ");
            builder.Append((object?)DeviceName);
            builder.Append(", Manufacturer = ");
            builder.Append((object?)Manufacturer);
            builder.Append(", VendorId = ");
            builder.Append((object?)VendorId);
            builder.Append(", SoftwareVersion = ");
            builder.Append((object?)SoftwareVersion);
            builder.Append(", IsUpdateAvailable = ");
            builder.Append(IsUpdateAvailable.ToString());
            builder.Append(", UpdateVersion = ");
            builder.Append((object?)UpdateVersion);
            builder.Append(", DeviceSpecificInfo = ");
            builder.Append((object?)DeviceSpecificInfo);
            builder.Append(", Connections = ");
            // List values print through object.ToString, which for List<T> gives the type name
            // rather than the elements.
            builder.Append((object?)Connections);
            builder.Append(", State = ");
            builder.Append(State.ToString());
            builder.Append(", Capabilities = ");
            builder.Append((object?)Capabilities);
            builder.Append(", Connected = ");
            builder.Append(Connected.ToString());
            builder.Append(", ConnectionTypeToHostPc = ");
            builder.Append((object?)ConnectionTypeToHostPc);
            builder.Append(", AdditionalViaDevices = ");
            builder.Append((object?)AdditionalViaDevices);
            // Returning true tells callers that members were written, so they add the trailing
            // space or separator.
            return true;
        }
        public string HardwareModel { get; init; }
        public string DeviceType { get; init; }
        public string DeviceId { get; init; }
        public string ProductId { get; init; }
        public string ProductName { get; init; }
        public string DeviceName { get; init; }
        public string Manufacturer { get; init; }
        public string VendorId { get; init; }
        public string SoftwareVersion { get; init; }
        public bool IsUpdateAvailable { get; init; }
        public string UpdateVersion { get; init; }
        public DeviceSpecificInfo DeviceSpecificInfo { get; init; }
        /// <summary>
        /// The empty default keeps Connections non-null when an object initializer leaves it out.
        /// </summary>
        public List<Connection> Connections { get; init; } = [];
        public DeviceState State { get; init; }
        public List<string> Capabilities { get; init; }
        public bool Connected { get; init; }
        /// <summary>
        /// "USB" is used only when neither an initializer nor a constructor assigns a transport.
        /// </summary>
        public string ConnectionTypeToHostPc { get; init; } = "USB";
        public List<string> AdditionalViaDevices { get; init; } = [];
    }

    /// <summary>
    /// Holds the set of device entities sent together. Entities has no default, so it stays null
    /// unless it is set.
    /// </summary>
    public class DeviceInfoStateData
    {
        public IEnumerable<DeviceInfoStateEntityData> Entities { get; init; }
    }

    /// <summary>
    /// Update-message record that shares most fields with the entity record. It has no
    /// HardwareModel, State or AdditionalViaDevices, and its lists have no defaults.
    /// </summary>
    public record DeviceInfoUpdateData : ProxyAgentData
    {
        /// <summary>
        /// Unlike the entity's copy, this copy shares Capabilities, Connections and
        /// DeviceSpecificInfo by reference. Changing a list on a with-expression copy therefore
        /// also changes the original.
        /// </summary>
        protected DeviceInfoUpdateData(DeviceInfoUpdateData original) : base(original)
        {
            UpdateType = original.UpdateType;
            DeviceType = original.DeviceType;
            DeviceId = original.DeviceId;
            SoftwareVersion = original.SoftwareVersion;
            IsUpdateAvailable = original.IsUpdateAvailable;
            UpdateVersion = original.UpdateVersion;
            Capabilities = original.Capabilities;
            Connected = original.Connected;
            ProductId = original.ProductId;
            ProductName = original.ProductName;
            DeviceName = original.DeviceName;
            Manufacturer = original.Manufacturer;
            VendorId = original.VendorId;
            ConnectionTypeToHostPc = original.ConnectionTypeToHostPc;
            DeviceSpecificInfo = original.DeviceSpecificInfo;
            Connections = original.Connections;
        }

        /// <summary>
        /// Parameterless constructor for object initializers. Properties not set stay null or
        /// false.
        /// </summary>
        public DeviceInfoUpdateData() { }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("DeviceInfoUpdateData");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Same scheme as the entity's PrintMembers: base members first, then this record's fields,
        /// always returning true.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("UpdateType = ");
            builder.Append((object?)UpdateType);
            builder.Append(", DeviceType = ");
            builder.Append((object?)DeviceType);
            builder.Append(", DeviceId = ");
            builder.Append((object?)DeviceId);
            builder.Append(", SoftwareVersion = ");
            builder.Append((object?)SoftwareVersion);
            builder.Append(", IsUpdateAvailable = ");
            builder.Append(IsUpdateAvailable.ToString());
            builder.Append(", UpdateVersion = ");
            builder.Append((object?)UpdateVersion);
            builder.Append(", Capabilities = ");
            builder.Append((object?)Capabilities);
            builder.Append(", Connected = ");
            builder.Append(Connected.ToString());
            builder.Append(", ProductId = ");
            builder.Append((object?)ProductId);
            builder.Append(", ProductName = ");
            builder.Append((object?)ProductName);
            builder.Append(", DeviceName = ");
            builder.Append((object?)DeviceName);
            builder.Append(", Manufacturer = ");
            builder.Append((object?)Manufacturer);
            builder.Append(", VendorId = ");
            builder.Append((object?)VendorId);
            builder.Append(", ConnectionTypeToHostPc = ");
            builder.Append((object?)ConnectionTypeToHostPc);
            builder.Append(", DeviceSpecificInfo = ");
            builder.Append((object?)DeviceSpecificInfo);
            builder.Append(", Connections = ");
            builder.Append((object?)Connections);
            return true;
        }
        public string UpdateType { get; init; }
        public string DeviceType { get; init; }
        public string DeviceId { get; init; }
        public string SoftwareVersion { get; init; }
        public bool IsUpdateAvailable { get; init; }
        public string UpdateVersion { get; init; }
        public List<string> Capabilities { get; init; }
        public bool Connected { get; init; }
        public string ProductId { get; init; }
        public string ProductName { get; init; }
        public string DeviceName { get; init; }
        public string Manufacturer { get; init; }
        public string VendorId { get; init; }
        public string ConnectionTypeToHostPc { get; init; }
        public DeviceSpecificInfo DeviceSpecificInfo { get; init; }
        /// <summary>
        /// Unlike the entity's Connections, this list stays null unless it is assigned.
        /// </summary>
        public List<Connection> Connections { get; init; }
    }
}
