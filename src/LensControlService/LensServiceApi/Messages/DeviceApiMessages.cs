/*
 * Defines immutable records for device settings, primary-device selection and softphone listing,
 * status and control, most of them derived from LensClientApiMessage. AERSSetting and the two
 * entry records are item types nested inside those messages.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record AERSSetting
{
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    /// <summary>
    /// Optional second value; it stays null when not set, unlike Name and Value, which default to
    /// empty strings.
    /// </summary>
    public string? Value2 { get; init; }
}

public record SetAERSSettings : LensClientApiMessage
{
    /// <summary>
    /// The JsonPropertyName attribute keeps the JSON key as deviceId even though the property holds
    /// a device path, so renaming the property leaves the wire format unchanged.
    /// </summary>
    [JsonPropertyName("deviceId")]
    public string DevicePath { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a message with no settings holds an empty collection rather
    /// than null.
    /// </summary>
    public AERSSetting[] Settings { get; init; } = [];
}

public record SetPrimaryDevice : LensClientApiMessage
{
    [JsonPropertyName("deviceId")]
    public string DevicePath { get; init; } = string.Empty;
}

public record SetPrimaryDeviceRequest : LensClientApiMessage
{
    /// <summary>
    /// Unlike SetPrimaryDevice, this record has no JsonPropertyName attribute, so its JSON key
    /// follows the serializer's naming policy.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
}

public record SoftphoneControl : LensClientApiMessage
{
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}

public record SoftphonesListEntry
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}

public record SoftphonesList : LensClientApiMessage
{
    public List<SoftphonesListEntry> Softphones { get; init; } = [];
}

public record SoftphonesRegisteredEntry
{
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}

public record SoftphonesRegistered : LensClientApiMessage
{
    public List<SoftphonesRegisteredEntry> Softphones { get; init; } = [];
}

public record SoftphoneStatus : LensClientApiMessage
{
    public string Id { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
}

public record TargetSoftphone : LensClientApiMessage
{
    public string Id { get; init; } = string.Empty;
}
