/*
 * Plain message shapes for the display server pipe, written and read by JsonHelper with member
 * names as declared. A request names a command and, for device requests, a method, a device and
 * params. A response carries a RequestId with a result, devices or a reply, and an event carries a
 * device or a message body. Settings and their metadata nest through ValueCompound and Compound.
 */
using System.Collections.Generic;

namespace DisplayManagerMessaging
{
    /// <summary>
    /// A request of the display server: INIT, GETDEVICELIST or DEVICE_REQUEST (Method LIST, GET or SET).
    /// </summary>
    public class CwRequest
    {
        public string Command { get; set; }
        public string RequestId { get; set; }
        public string Method { get; set; }
        public string DeviceId { get; set; }
        public string ResourceId { get; set; }
        public Params Params { get; set; }
    }

    public class Params
    {
        public string Name { get; set; }
        /// <summary>
        /// Declared as object, so a whole number arrives as int and a JSON object or array arrives
        /// as a JToken.
        /// </summary>
        public object Value { get; set; }
        public List<DeviceSetting> Settings { get; set; }
    }

    /// <summary>
    /// A reply to a request: READY, DEVICELIST or DEVICE_RESPONSE.
    /// </summary>
    public class CwResponse
    {
        public string Command { get; set; }
        public string RequestId { get; set; }
        public string ClientVersion { get; set; }
        public bool Successful { get; set; }
        /// <summary>
        /// Result is a plain int, so it is always written, and it is 0 when unset.
        /// </summary>
        public int Result { get; set; }
        public string ErrorDesc { get; set; }
        public List<DeviceInfo> Devices { get; set; }
        /// <summary>
        /// Also declared as object, so a ReplyList written here is read back as a JToken, not as a
        /// ReplyList.
        /// </summary>
        public object Reply { get; set; }
    }

    public class ReplyList
    {
        public List<DeviceSetting> DeviceSettings { get; set; }
    }

    /// <summary>
    /// An event for the display server: ATTACH, DEATTACH, NOTIFICATION or FIRMWARE_UPDATE.
    /// </summary>
    public class CwEvent
    {
        public string Command { get; set; }
        public string DeviceId { get; set; }
        public DeviceInfo Device { get; set; }
        public MessageBody Message { get; set; }
    }

    public class MessageBody
    {
        public string Type { get; set; }
        public string State { get; set; }
        public DeviceSetting Setting { get; set; }
        public FirmwareUpdateInfo FirmwareUpdateInfo { get; set; }
    }

    public class FirmwareUpdateInfo
    {
        public string Version { get; set; }
        public bool Success { get; set; }
    }

    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string FirmwareVersion { get; set; }
        public string Manufacturer { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public string VendorId { get; set; }
        public string DeviceState { get; set; }
    }

    public class DeviceSetting
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// The typed value members are nullable, so the unset ones are left out of the JSON.
        /// </summary>
        public int? ValueInt { get; set; }
        public bool? ValueBool { get; set; }
        public string ValueEnum { get; set; }
        public string ValueString { get; set; }
        /// <summary>
        /// Child settings of a compound setting, each with the same shape.
        /// </summary>
        public List<DeviceSetting> ValueCompound { get; set; }
        public DeviceMeta DeviceMeta { get; set; }
    }

    public class DeviceMeta
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public object DefaultValue { get; set; }
        public int? DefaultIntValue { get; set; }
        public bool? DefaultBoolValue { get; set; }
        public string DefaultEnumValue { get; set; }
        public string DefaultStringValue { get; set; }
        public List<string> PossibleValues { get; set; }
        /// <summary>
        /// The range members are nullable and omitted when unset; the bool flags below are always
        /// written, false by default.
        /// </summary>
        public int? RangeMin { get; set; }
        public int? RangeMax { get; set; }
        public int? RangeStep { get; set; }
        public bool ReadOnly { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool IsReadable { get; set; }
        public bool IsWritable { get; set; }
        /// <summary>
        /// Metadata of a compound's children, nested like ValueCompound.
        /// </summary>
        public List<DeviceMeta> Compound { get; set; }
    }
}
