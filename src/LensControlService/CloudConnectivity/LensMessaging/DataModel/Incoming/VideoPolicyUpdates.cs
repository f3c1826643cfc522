/*
 * Holds incoming video policy values in two immutable records that a JSON deserializer can fill
 * through their init-only properties. Every scalar value is a string that starts as an empty
 * string, so a field missing from the payload reads as empty rather than null. Each property
 * carries a SettingName attribute with a display label, and many also override their JSON key with
 * a snake_case name. Manual values are linked to their auto-mode flags through AutoModeSetting
 * attributes, and the perimeter settings sit in a nested record.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Values stay as raw strings here, so any parsing or range checks on them happen outside this
    /// record.
    /// </summary>
    public record VideoPolicyUpdates
    {
        [SettingName(Name = "Brightness")]
        public string Brightness { get; init; } = string.Empty;

        [SettingName(Name = "Contrast")]
        public string Contrast { get; init; } = string.Empty;

        [SettingName(Name = "Hue")]
        public string Hue { get; init; } = string.Empty;

        [SettingName(Name = "Saturation")]
        public string Saturation { get; init; } = string.Empty;

        [SettingName(Name = "Sharpness")]
        public string Sharpness { get; init; } = string.Empty;

        [SettingName(Name = "Gamma")]
        public string Gamma { get; init; } = string.Empty;

        [SettingName(Name = "Gain")]
        public string Gain { get; init; } = string.Empty;

        [SettingName(Name = "Pan")]
        public string Pan { get; init; } = string.Empty;

        [SettingName(Name = "Tilt")]
        public string Tilt { get; init; } = string.Empty;

        [SettingName(Name = "Zoom")]
        public string Zoom { get; init; } = string.Empty;

        /// <summary>
        /// Exposure and ExposureAutoEnabled each name the other in AutoModeSetting, which links the
        /// manual value and its auto flag in both directions; renaming either property means
        /// updating both attribute values.
        /// </summary>
        [SettingName(Name = "Exposure")]
        [AutoModeSetting(AutoModeSetting = "ExposureAutoEnabled")]
        public string Exposure { get; init; } = string.Empty;

        /// <summary>
        /// Every auto flag shares the SettingName "__AutoModeSetting__" rather than a display label
        /// of its own, so code that looks settings up by name cannot tell these three flags apart
        /// by name alone.
        /// </summary>
        [JsonPropertyName("exposure_auto_enabled")]
        [SettingName(Name = "__AutoModeSetting__")]
        [AutoModeSetting(AutoModeSetting = "Exposure")]
        public string ExposureAutoEnabled { get; init; } = string.Empty;

        /// <summary>
        /// Focus follows the same two-way pairing as Exposure, here with FocusAutoEnabled.
        /// </summary>
        [SettingName(Name = "Focus")]
        [AutoModeSetting(AutoModeSetting = "FocusAutoEnabled")]
        public string Focus { get; init; } = string.Empty;

        [JsonPropertyName("focus_auto_enabled")]
        [SettingName(Name = "__AutoModeSetting__")]
        [AutoModeSetting(AutoModeSetting = "Focus")]
        public string FocusAutoEnabled { get; init; } = string.Empty;

        /// <summary>
        /// Both the JSON key and the SettingName differ from the property name here, and
        /// AutoModeSetting must still use the property name WhiteBalanceAutoEnabled.
        /// </summary>
        [JsonPropertyName("white_balance")]
        [SettingName(Name = "White Balance")]
        [AutoModeSetting(AutoModeSetting = "WhiteBalanceAutoEnabled")]
        public string WhiteBalance { get; init; } = string.Empty;

        [JsonPropertyName("white_balance_auto_enabled")]
        [SettingName(Name = "__AutoModeSetting__")]
        [AutoModeSetting(AutoModeSetting = "WhiteBalance")]
        public string WhiteBalanceAutoEnabled { get; init; } = string.Empty;

        [JsonPropertyName("back_light_compensation")]
        [SettingName(Name = "Backlight Compensation")]
        public string BackLightCompensation { get; init; } = string.Empty;

        /// <summary>
        /// The SettingName is a full label, not a short key, so it has to match that exact text
        /// wherever the name is used.
        /// </summary>
        [JsonPropertyName("anti_flicker")]
        [SettingName(Name = "Anti-flicker (50Hz / 60Hz) solution")]
        public string AntiFlicker { get; init; } = string.Empty;

        [JsonPropertyName("onscreen_display")]
        [SettingName(Name = "On Screen Display (OSD)")]
        public string OnScreenDisplay { get; init; } = string.Empty;

        [JsonPropertyName("camera_movement")]
        [SettingName(Name = "Camera Movement")]
        public string CameraMovement { get; init; } = string.Empty;

        [JsonPropertyName("tracking_speed")]
        [SettingName(Name = "Tracking Speed")]
        public string TrackingSpeed { get; init; } = string.Empty;

        [JsonPropertyName("frame_size")]
        [SettingName(Name = "Frame Size")]
        public string FrameSize { get; init; } = string.Empty;

        [JsonPropertyName("tracking_mode")]
        [SettingName(Name = "Camera Tracking Mode")]
        public string TrackingMode { get; init; } = string.Empty;

        [JsonPropertyName("max_zoom")]
        [SettingName(Name = "Maximum Zoom")]
        public string MaxZoom { get; init; } = string.Empty;

        [JsonPropertyName("image_flip")]
        [SettingName(Name = "Image Mirror/Flip")]
        public string ImageMirrorFlip { get; init; } = string.Empty;

        [JsonPropertyName("participant_count")]
        [SettingName(Name = "Enable Participant Counting")]
        public string EnableParticipantCounting { get; init; } = string.Empty;

        /// <summary>
        /// Unlike the string settings, this nested object has no default, so it stays null when the
        /// payload leaves it out.
        /// </summary>
        [JsonPropertyName("poly_perimeter")]
        [SettingName(Name = "Poly Perimeter")]
        public PolyPerimeterUpdate? PolyPerimeter { get; init; }

        /// <summary>
        /// Also nullable with no default, so it is null when absent, like PolyPerimeter.
        /// </summary>
        [JsonPropertyName("presenter_tracking")]
        [SettingName(Name = "Presenter Tracking")]
        public PresenterTrackingUpdate? PresenterTracking { get; init; }
    }

    /// <summary>
    /// Groups the perimeter settings under the poly_perimeter key; each SettingName is prefixed
    /// "Poly Perimeter - " so the labels stay distinct from the top-level ones.
    /// </summary>
    public record PolyPerimeterUpdate
    {
        /// <summary>
        /// The short JSON keys such as "enabled" and "width" are only unique inside this nested
        /// object.
        /// </summary>
        [JsonPropertyName("enabled")]
        [SettingName(Name = "Poly Perimeter - Enable")]
        public string PolyPerimeterEnabled { get; init; } = string.Empty;

        [JsonPropertyName("metric")]
        [SettingName(Name = "Poly Perimeter - Metric")]
        public string PolyPerimeterMetric { get; init; } = string.Empty;

        [JsonPropertyName("width")]
        [SettingName(Name = "Poly Perimeter - Width")]
        public string PolyPerimeterWidth { get; init; } = string.Empty;

        [JsonPropertyName("front")]
        [SettingName(Name = "Poly Perimeter - Front")]
        public string PolyPerimeterFront { get; init; } = string.Empty;

        [JsonPropertyName("depth")]
        [SettingName(Name = "Poly Perimeter - Depth")]
        public string PolyPerimeterDepth { get; init; } = string.Empty;
    }
}
