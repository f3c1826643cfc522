/*
 * Wireless and Bluetooth settings read from JSON, each property pairing its snake_case JSON key
 * with a SettingName label such as "Keep Link Up". Values stay raw strings and are empty when a
 * key is absent, so nothing here checks or converts them.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record WirelessSettingsSchema
{
    [JsonPropertyName("connection_indication")]
    [SettingName(Name = "Connection Indication")]
    public string ConnectionIndication { get; init; } = string.Empty;

    [JsonPropertyName("keep_link_up")]
    [SettingName(Name = "Keep Link Up")]
    public string KeepLinkUPIndication { get; init; } = string.Empty;

    /// <summary>
    /// The JSON key says bluetooth_quick_connect while the property and label say InstaDock;
    /// changing the JsonPropertyName would stop this key from being read.
    /// </summary>
    [JsonPropertyName("bluetooth_quick_connect")]
    [SettingName(Name = "InstaDock Enable")]
    public string InstaDockEnable { get; init; } = string.Empty;

    [JsonPropertyName("bluetooth_quick_connect_distance")]
    [SettingName(Name = "InstaDock Distance")]
    public string InstaDockDistance { get; init; } = string.Empty;

    [JsonPropertyName("bluetooth")]
    [SettingName(Name = "Bluetooth Enabled")]
    public string BluetoothEnabled { get; init; } = string.Empty;

    [JsonPropertyName("secure_bluetooth")]
    [SettingName(Name = "Bluetooth Secure Connection")]
    public string SecureBluetooth { get; init; } = string.Empty;

    [JsonPropertyName("exclusive_connection")]
    [SettingName(Name = "Exclusive Connection")]
    public string ExclusiveConnection { get; init; } = string.Empty;
}
