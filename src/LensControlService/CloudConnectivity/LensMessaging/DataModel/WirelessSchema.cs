/*
 * Models the wireless block of a settings message as JSON, with eight settings covering Bluetooth,
 * secure Bluetooth, InstaDock, trusted devices, connection indication, keep link up and exclusive
 * connection. Each member is a BaseStringProperty, so even on/off settings travel as strings in
 * "_data" rather than as bools. Each member also carries a SettingName that differs from its JSON
 * name. Any member left null is omitted when writing, so a message may carry only some of these
 * settings.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// The InstaDock settings map to "bluetooth_quick_connect" and
    /// "bluetooth_quick_connect_distance", and KeepLinkUpLink maps to "keep_link_up"; code that
    /// matches members by JSON key must use these keys, not the setting names. Init-only members
    /// fix the values once the record is built.
    /// </summary>
    public record WirelessSchema

    {
        /// <summary>
        /// Clear Trusted Device List
        /// </summary>
        [SettingName(Name = "Clear Trusted Device List")]
        [JsonPropertyName("clear_trusted_devices")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty ClearTrustedDevices { get; init; }

        /// <summary>
        /// Connection Indication
        /// </summary>
        [SettingName(Name = "Connection Indication")]
        [JsonPropertyName("connection_indication")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty ConnectionIndication { get; init; }

        /// <summary>
        /// Keep Link Up
        /// </summary>
        [SettingName(Name = "Keep Link Up")]
        [JsonPropertyName("keep_link_up")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty KeepLinkUpLink { get; init; }

        /// <summary>
        /// InstaDock Enable
        /// </summary>
        [SettingName(Name = "InstaDock Enable")]
        [JsonPropertyName("bluetooth_quick_connect")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty InstaDockEnable { get; init; }

        /// <summary>
        /// InstaDock Distance
        /// </summary>
        [SettingName(Name = "InstaDock Distance")]
        [JsonPropertyName("bluetooth_quick_connect_distance")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty InstaDockDistance { get; init; }

        /// <summary>
        /// Bluetooth Enabled
        /// </summary>
        [SettingName(Name = "Bluetooth Enabled")]
        [JsonPropertyName("bluetooth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty BluetoothEnabled { get; init; }

        /// <summary>
        /// Bluetooth Secure Connection
        /// </summary>
        [SettingName(Name = "Bluetooth Secure Connection")]
        [JsonPropertyName("secure_bluetooth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty SecureBluetooth { get; init; }

        /// <summary>
        /// Exclusive Connection
        /// </summary>
        [SettingName(Name = "Exclusive Connection")]
        [JsonPropertyName("exclusive_connection")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty ExclusiveConnection { get; init; }
    }
}
