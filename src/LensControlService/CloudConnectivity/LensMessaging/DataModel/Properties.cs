/*
 * Maps cloud messaging JSON onto records for lens update policy and device details, where each
 * leaf value sits inside an object under the "_data" key. Policy nests Auto, which nests
 * TimeFrame, so an update window start is read at auto.timeframe.start_time._data. Most properties
 * are skipped when null on write, so a message can carry only the fields that are set.
 */
using System;
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The nullable bool lets "_data" hold an explicit null as well as true or false, and the public
/// setter lets Data be changed after construction.
/// </summary>
public record LinkedAutoModeProperty
{
    [JsonPropertyName("_data")]
    public PropertyData<bool?> Data { get; set; }
}

public record BaseDataProperty
{
    [JsonPropertyName("_data")]
    public PropertyData Data { get; init; }
}

public record Policy
{
    [JsonPropertyName("allow_fw_update_postpone_times")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseIntProperty AllowFirmwareUpdatePostponeTimes { get; init; }

    [JsonPropertyName("postponed_update_hours")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseDataProperty PostponedUpdateHours { get; init; }

    /// <summary>
    /// This uses set rather than init like the other Policy properties, so the URL source can be
    /// replaced on an existing instance.
    /// </summary>
    [JsonPropertyName("url_source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseDataProperty UrlSource { get; set; }

    [JsonPropertyName("allow_update_postpone_times")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseIntProperty AllowUpdatePostponeTimes { get; init; }

    [JsonPropertyName("disable_software_update")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseBoolProperty DisableSoftwareUpdate { get; init; }

    [JsonPropertyName("auto")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Auto Auto { get; init; }
}

public record Auto
{
    [JsonPropertyName("timeframe")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TimeFrame TimeFrame { get; init; }

    [JsonPropertyName("interval")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseDataProperty CheckInterval { get; init; }
}

public record TimeFrame
{
    [JsonPropertyName("start_time")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseDataProperty StartTime { get; init; }

    [JsonPropertyName("end_time")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseDataProperty EndTime { get; init; }
}

public record DeviceSchema
{
    /// <summary>
    /// Having no JsonPropertyName, this takes its JSON key from the property name as changed by any
    /// naming policy in the serializer options.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseIntProperty Pid { get; set; }

    [JsonPropertyName("serial_number")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty SerialNumber { get; set; }

    [JsonPropertyName("software_version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BaseStringProperty SoftwareVersion { get; set; }

    [JsonPropertyName("traits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DeviceTraitsSchema Traits { get; init; }
}

public record DeviceTraitsSchema
{
    /// <summary>
    /// Each trait also carries a SettingName attribute holding a readable label for the setting
    /// alongside its JSON key.
    /// </summary>
    [JsonPropertyName("supports_camera_snapshot")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Single Frame Capture")]
    public BaseBoolProperty SupportsCameraSnapshot { get; init; }

    [JsonPropertyName("ear_cup_mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Ear Cushion Type")]
    public BaseStringProperty EarCupMode { get; init; }
}
