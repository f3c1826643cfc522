namespace LensControlService.DeviceImages.Helpers;

/// <summary>
/// This class holds the names of the tags used in the Device Settings Images approach
/// </summary>
public static class ImageTags
{
    /// <summary>
    /// Tag key. The four constants below are the values it can take.
    /// </summary>
    public const string DEVICE_SETTING_TAG_KEY_FORM_FACTOR = "FORM_FACTOR";
    public const string DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY = "HIGHEST_PRIORITY";
    public const string DEVICE_SETTING_FORM_FACTOR_LEFT = "LEFT";
    public const string DEVICE_SETTING_FORM_FACTOR_RIGHT = "RIGHT";
    public const string DEVICE_SETTING_FORM_FACTOR_PAIR = "PAIR";
}
