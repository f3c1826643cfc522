using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.BraroRa;

/// <summary>
/// Additional status for headset drivers that describes different states that those can have. Defaults treated as
/// settings have not been populated.
/// </summary>
public record AdditionalHeadsetState
{
    /// <summary>
    /// The headset PID.  That is, the USB PID or BT Product-Variant that uniquely identifies the headset.
    /// </summary>
    [JsonPropertyName("headset_pid")]
    public string HeadsetPid { get; init; }

    /// <summary>
    /// Whether the headset permits a DFU which allows to change the language.
    /// </summary>
    [JsonPropertyName("is_language_dfu_forbidden")]
    public bool IsLanguageChangeForbidden { get; init; }
}

/// <summary>
/// The details of a device, used for many events or other situations where details about a device need to be returned or otherwise interacted with.
/// </summary>
public record BusDeviceData
{
    /// <summary>
    /// Lets new BusDeviceData() compile without setting the required members. Through this
    /// constructor, members with an initializer take its value: Interface is empty, DeviceType is
    /// Headset, DeviceEncryption is Unknown, HasChargeCase is false and AdditionalHeadsetState is a
    /// fresh instance. Members without one, such as DeviceLib, SerialNumber or RecoveryArchivePath,
    /// stay null despite their non-nullable type. Because the constructor carries
    /// SetsRequiredMembers, System.Text.Json does not enforce the required keys when deserializing,
    /// so missing properties leave these same defaults. Enumerator and Interface have no
    /// JsonPropertyName, so their JSON names follow the property names and the serializer's naming
    /// policy.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public BusDeviceData() { }

    /// <summary>
    /// The device's device lib
    /// </summary>
    [JsonPropertyName("device_lib")]
    public required string DeviceLib { get; init; }

    /// <summary>
    /// The device's name
    /// </summary>
    [JsonPropertyName("device_name")]
    public required string DeviceName { get; init; }

    /// <summary>
    /// The device's product ID
    /// </summary>
    [JsonPropertyName("device_productId")]
    public required string DeviceProductId { get; init; }

    /// <summary>
    /// The device's state
    /// </summary>
    [JsonPropertyName("device_state")]
    public required DeviceState DeviceState { get; init; }

    /// <summary>
    /// The device's multi-component state, defaults to null.
    /// </summary>
    [JsonPropertyName("multi_component_state")]
    public BusMultiComponentState? MultiComponentState { get; init; } = null;

    /// <summary>
    /// The device's vendor ID
    /// </summary>
    [JsonPropertyName("device_vendorId")]
    public required string DeviceVendorId { get; init; }

    /// <summary>
    /// The device enumerator type
    /// </summary>
    public required DeviceConnection Enumerator { get; init; }

    /// <summary>
    /// The device's interface, defaults to an empty string.
    /// </summary>
    public required string Interface { get; init; } = string.Empty;

    /// <summary>
    /// The device's address
    /// </summary>
    [JsonPropertyName("device_address")]
    public required string DeviceAddress { get; init; }

    /// <summary>
    /// The Serial of the device
    /// </summary>
    [JsonPropertyName("serial_number")]
    public required string SerialNumber { get; init; }

    /// <summary>
    /// Get the recovery archive path for this device, only set for a device of DeviceState.DFUMode or
    /// DeviceState.BootloaderMode.
    /// </summary>
    [JsonPropertyName("recovery_archive_path")]
    public required string RecoveryArchivePath { get; init; }

    /// <summary>
    /// Get the DFU protocol as reported by the device. This reflect runtime device values that may differ from the
    /// metadata.xml, which can lead to internal errors. The default is unknown, meaning that the device did not provide
    /// this info.
    /// </summary>
    [JsonPropertyName("dfu_protocol")]
    public required DeviceDfuProtocol DfuProtocol { get; init; }

    /// <summary>
    /// Get the device type of the device, defaults to Headset (since that is the most likely type that æther will enter into this).
    /// </summary>
    [JsonPropertyName("device_type")]
    public required DeviceType DeviceType { get; init; } = DeviceType.Headset;

    /// <summary>
    /// Indicates whether not a read only device can be a primary for call control. HODs
    /// can likely be primary (as long as they are connected through Bluetooth) but are
    /// never selectable, cradles cannot be primary at all.
    /// </summary>
    [JsonPropertyName("can_be_primary_for_call_control")]
    public required bool IsAbleToBePrimaryForCallControl { get; init; }

    /// <summary>
    /// Indicates the state of language DFU restriction. Set for headsets by the headset drivers, defaults to
    /// treat as settings have not been populated.
    /// </summary>
    [JsonPropertyName("additional_headset_state")]
    public AdditionalHeadsetState AdditionalHeadsetState { get; init; } = new AdditionalHeadsetState();

    /// <summary>
    /// Indicates if the device has an accessory case it can be connected to, false unless provided by device.
    /// </summary>
    [JsonPropertyName("has_charge_case")]
    public required bool HasChargeCase { get; init; } = false;

    /// <summary>
    /// Indicates the device encryption mode, defaults to None.
    /// </summary>
    [JsonPropertyName("Device Encryption")]
    public required DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;
}
