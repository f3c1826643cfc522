using System.Collections.Generic;

namespace LensControlService.Devices.Favorites;

/// <summary>
/// Constants for favorites system implementation.
/// </summary>
public static class FavoritesConstants
{
    // Favorites options
    public const string None = "None";
    /// <summary>
    /// With None, these three labels make up PossibleValues in that order, so None is always the
    /// first entry. Renaming a label changes that list too.
    /// </summary>
    public const string Favorites1 = "Favorites 1";
    public const string Favorites2 = "Favorites 2";
    public const string Favorites3 = "Favorites 3";

    // Setting and capability names
    public const string FavoritesSettingName = "Favorites";
    public const string EnumType = "enum";

    // Action types
    public const string ActionTypeRemove = "Remove";
    public const string ActionTypeEdit = "Edit";
    public const string ActionTypeCreate = "Create";
    public const string ActionTypeUpdate = "Update";
    public const string ActionTypeReset = "Reset";

    // Tracking mode values
    public const string OffValue = "Off";
    /// <summary>
    /// These are tracking mode values, not setting names, so none of them appear in
    /// ControlSettings. ControlSettings holds every name in DependentTrackingModeSettings and
    /// IndependentSettings and nothing else. A name added to either of those lists must also be
    /// added to ControlSettings to keep them in step.
    /// </summary>
    public const string ConversationValue = "Conversation";
    public const string PeopleFramingValue = "People Framing";
    public const string GroupFramingValue = "Group Framing";
    public const string SpeakerFramingValue = "Speaker Framing";
    public const string PresenterValue = "Presenter";

    /// <summary>
    /// Favorites possible values.
    /// </summary>
    public static readonly List<string> PossibleValues = new()
    {
        None,
        Favorites1,
        Favorites2,
        Favorites3
    };

    /// <summary>
    /// Control settings to track in favorites.
    /// </summary>
    public static readonly List<string> ControlSettings = new()
    {
        FavoritesSettingName,
        "Camera Tracking Mode", "Tracking Speed", "Frame Size", "Maximum Zoom", "Camera Movement",
        "Backlight Compensation", "Image Mirror/Flip", "Warm Color", "Wide Dynamic Range", "HDR", "Resolution",
        "Brightness", "Contrast", "Hue", "Saturation", "Sharpness", "Gamma",
        "White Balance", "Color", "Gain",
        "Focus", "Exposure", "Iris", "Zoom",
        "Pan", "Tilt"
    };

    /// <summary>
    /// Camera tracking mode dependent settings (tracking mode must be set first).
    /// </summary>
    public static readonly List<string> DependentTrackingModeSettings = new()
    {
        "Camera Tracking Mode", "Tracking Speed", "Frame Size", "Maximum Zoom", "Camera Movement"
    };

    /// <summary>
    /// Camera tracking mode independent settings (can be updated independently).
    /// </summary>
    public static readonly List<string> IndependentSettings = new()
    {
        FavoritesSettingName,
        "Backlight Compensation", "Image Mirror/Flip", "Warm Color", "Wide Dynamic Range", "HDR", "Resolution",
        "Brightness", "Contrast", "Hue", "Saturation", "Sharpness", "Gamma",
        "White Balance", "Color", "Gain",
        "Focus", "Exposure", "Iris", "Zoom",
        "Pan", "Tilt"
    };
}
