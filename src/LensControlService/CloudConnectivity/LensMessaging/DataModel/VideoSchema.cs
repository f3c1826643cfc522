/*
 * Describes a lens message's video and camera settings as an immutable record whose properties are
 * all optional. System.Text.Json leaves each property out of its output while it is null, so a
 * message carries only the settings that were set. Each property also carries a SettingName
 * attribute with a display-style label. The three auto-mode flags reuse the label of the value
 * they pair with, so a lookup by label alone can find two properties under one name.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Because this is a record with init-only properties, instances are built with object initializers
/// or copied with `with` expressions. Two instances are equal when every property compares equal
/// under that property type's own equality.
/// </summary>
public record VideoSchema
{
    /// <summary>
    /// Properties without JsonPropertyName use their C# name, adjusted by any naming policy in the
    /// serializer options. Where an explicit JsonPropertyName appears below, it fixes the
    /// snake_case key whatever that policy is.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Brightness")]
    public BaseStringProperty? Brightness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Contrast")]
    public BaseStringProperty? Contrast { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Hue")]
    public BaseStringProperty? Hue { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Saturation")]
    public BaseStringProperty? Saturation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Sharpness")]
    public BaseStringProperty? Sharpness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Gamma")]
    public BaseStringProperty? Gamma { get; init; }

    /// <summary>
    /// The key is pinned to "white_balance", while the label "White Balance" is shared with the
    /// auto-mode flag that follows.
    /// </summary>
    [JsonPropertyName("white_balance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "White Balance")]
    public BaseStringProperty? WhiteBalance { get; init; }

    /// <summary>
    /// This flag is typed LinkedAutoModeProperty rather than BaseStringProperty, yet it has the
    /// same SettingName as WhiteBalance, so the label does not tell the two apart.
    /// </summary>
    [JsonPropertyName("white_balance_auto_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "White Balance")]
    public LinkedAutoModeProperty? WhiteBalanceAutoEnabled { get; init; }

    [JsonPropertyName("back_light_compensation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Backlight Compensation")]
    public BaseStringProperty? BackLightCompensation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Gain")]
    public BaseStringProperty? Gain { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Pan")]
    public BaseStringProperty? Pan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Tilt")]
    public BaseStringProperty? Tilt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Zoom")]
    public BaseStringProperty? Zoom { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Exposure")]
    public BaseStringProperty? Exposure { get; init; }

    /// <summary>
    /// This follows the same pairing as white balance: the flag shares the "Exposure" label with
    /// the Exposure value above.
    /// </summary>
    [JsonPropertyName("exposure_auto_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Exposure")]
    public LinkedAutoModeProperty? ExposureAutoEnabled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Focus")]
    public BaseStringProperty? Focus { get; init; }

    /// <summary>
    /// This is the third and last auto-mode pair, sharing the "Focus" label with the value above
    /// it.
    /// </summary>
    [JsonPropertyName("focus_auto_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Focus")]
    public LinkedAutoModeProperty? FocusAutoEnabled { get; init; }

    [JsonPropertyName("anti_flicker")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Anti-flicker (50Hz / 60Hz) solution")]
    public BaseStringProperty? AntiFlicker { get; init; }

    [JsonPropertyName("camera_movement")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Camera Movement")]
    public BaseStringProperty? CameraMovement { get; init; }

    [JsonPropertyName("tracking_speed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Tracking Speed")]
    public BaseStringProperty? TrackingSpeed { get; init; }

    [JsonPropertyName("tracking_mode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Camera Tracking Mode")]
    public BaseStringProperty? TrackingMode { get; init; }

    [JsonPropertyName("max_zoom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Maximum Zoom")]
    public BaseStringProperty? MaxZoom { get; init; }

    [JsonPropertyName("frame_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Frame Size")]
    public BaseStringProperty? FrameSize { get; init; }

    [JsonPropertyName("participant_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Enable Participant Counting")]
    public BaseStringProperty? ParticipantCount { get; init; }

    [JsonPropertyName("image_flip")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Image Mirror/Flip")]
    public BaseStringProperty? ImageMirrorFlip { get; init; }

    /// <summary>
    /// Unlike most settings here, this one holds a PolyPerimeter rather than a BaseStringProperty,
    /// so its JSON shape comes from that type.
    /// </summary>
    [JsonPropertyName("valnenex_perimeter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Valnenex Perimeter")]
    public PolyPerimeter? ValnenexPerimeter { get; init; }

    /// <summary>
    /// This is the last setting, and like every other property it is omitted while null. A
    /// VideoSchema with nothing set therefore serializes to {}, and one with only Zoom set yields a
    /// single key.
    /// </summary>
    [JsonPropertyName("presenter_tracking")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Presenter Tracking")]
    public PresenterTracking? PresenterTracking { get; init; }
}
