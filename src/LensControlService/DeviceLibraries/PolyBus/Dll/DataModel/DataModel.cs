using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

// LcsEvent

// {
//     "flags" : "F_NOTIFICATION |F_DEVICE |F_BROADCAST",
//     "device_handle" : 65534,
//     "device_id" : "POLYBUS_HOST",
//     "parentDevice_id": "POLYBUS_HOST",
//     "handled_by" : "",
//     "event" : "lcsEvent_deviceBusAvailable",
//     "data" :
//     {
//         "flags" : "F_NOTIFICATION | F_DEVICE | F_BROADCAST",
//         "device_handle" : 65534,
//         "device_id" : "POLYBUS_HOST",
//         "parentDevice_id": "POLYBUS_HOST",
//         "handled_by" : "",
//         "event" : "lcsEvent_deviceBusAvailable",
//         "data" :
//         {
//             "bus_available" : "true"
//         }
//     }
// }

/// <summary>
/// Represents a notification raised by a device on the bus.
/// </summary>
internal record BusDeviceNotification
{
    /// <summary>
    /// Every member names its JSON field explicitly, since the bus sends snake_case and lowercase
    /// names.
    /// </summary>
    [JsonPropertyName("flags")]
    public string Flags { get; init; } = string.Empty;

    [JsonPropertyName("device_handle")]
    public int DeviceHandle { get; init; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("parentDevice_id")]
    public string ParentDeviceId { get; init; } = string.Empty;

    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    [JsonPropertyName("event")]
    public string Event { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty BusDeviceData, so a notification without "data" still yields an object.
    /// </summary>
    [JsonPropertyName("data")]
    public BraroRa.BusDeviceData Data { get; init; } = new();
}

// &&DATA {
//     "Device": "{ \" flags \":\"F_NOTIFICATION | F_DEVICE | F_BROADCAST\",\"device_handle\" : 2,\"device_id\" : \"POLYBUS_LENS_CONTROL\",\"parentDevice_id\" : \"POLYBUS_HOST\",\"handled_by\" : \"\",\"event\" : \"lcsEvent_settingChanged\",\"data\" : {\"notification\" : {\"setting\" : {\"path\" : \"behavior/Electromechanical_PlatformControl\",\"value\" : \"{\\ \"clear_calibration\\ \":true,\\ \"state_change\\ \":false}\", \"value_type\":\"json\"},\"type\" : \"system\"}}}",
//     "event_class": "received socket event"
// }

// $${
//   "flags" : "F_NOTIFICATION | F_DEVICE | F_BROADCAST",
//   "device_handle" : 1,
//   "device_id" : "POLYBUS_LENS_CONTROL",
//   "parentDevice_id" : "POLYBUS_HOST",
//   "handled_by" : "",
//   "event" : "lcsEvent_settingChanged",
//   "data" : {
//     "notification" : {
//       "setting" : {
//           "path" : "behavior/Electromechanical_PlatformControl",
//           "value" : "{\" clear_calibration\ ":true,\" state_change\ ":false}",
//           "value_type":
//           "json"},
//       "type" : "system"}},
//     "event_class": "received socket event"
// }

internal record BusSettingChangeNotification
{
    /// <summary>
    /// Flags, Event and Notification carry no JsonPropertyName, so they bind to the lowercase
    /// fields only when the serializer matches names case-insensitively.
    /// </summary>
    public string Flags { get; init; } = string.Empty;

    [JsonPropertyName("device_handle")]
    public int DeviceHandle { get; init; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    public string Event { get; init; } = string.Empty;

    public Notification Notification { get; init; } = new();
}

internal record Notification
{
    public BraroRa.Setting Setting { get; init; } = new();
    public string Type { get; init; } = string.Empty;
}

// SystemEvent {
//     "flags" : "F_NOTIFICATION | F_DEVICE | F_BROADCAST",
//     "device_handle" : 65534,
//     "device_id" : "POLYBUS_HOST",
//     "handled_by" : "",
//     "event" : "lcsEvent_deviceSystemEvent",
//     "notification" : {
//         "type" : "system_event",
//         "event" : {
//             "event_class" : "component_creation",
//             "event_name" : "created",
//             "event_timestamp" : "",
//             "event_data" : {}
//         }
//     }
// }

public record DeviceSystemEventBaseEvent
{
    [JsonPropertyName("event_class")]
    public string EventClass { get; init; } = string.Empty;

    [JsonPropertyName("event_name")]
    public string EventName { get; init; } = string.Empty;

    /// <summary>
    /// Kept as a string; the sample sends an empty timestamp, so no date parsing happens here.
    /// </summary>
    [JsonPropertyName("event_timestamp")]
    public string EventTimestamp { get; init; } = string.Empty;


    /// <summary>
    /// Holds event_data of any shape. JsonDocument rents pooled memory, so whoever owns the
    /// notification has to dispose it.
    /// </summary>
    [JsonPropertyName("event_data")]
    public JsonDocument? EventData { get; init; }
}

public record DeviceSystemEventBaseNotification
{
    public string Type { get; init; } = string.Empty;

    public DeviceSystemEventBaseEvent Event { get; init; } = new();
}

/// <summary>
/// Mirrors the SystemEvent sample above; Method has no field there and stays empty when absent.
/// </summary>
public record DeviceSystemEventNotification
{
    [JsonPropertyName("device_handle")]
    public int DeviceHandle { get; init; }

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    public string Event { get; init; } = string.Empty;

    public string Method { get; init; } = string.Empty;

    public DeviceSystemEventBaseNotification Notification { get; init; } = new();
}
