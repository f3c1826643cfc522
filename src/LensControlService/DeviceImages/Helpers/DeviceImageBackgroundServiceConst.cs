namespace LensControlService.DeviceImages.Helpers;

public class DeviceImageBackgroundServiceConst
{
    public const string PRODUCT_IMAGES_FOLDER = "device-images";
    /// <summary>
    /// Three slashes give the URI an empty authority, so the path follows directly.
    /// </summary>
    public const string MEDIA_PREFIX = "media:///";
    public const string PRIORITY = "priority"; // Device priority image key
    public const string NO_DEVICE_IMAGE = "no-device-image.svg"; // Image to show if device hasn't downloaded image
    public const string ASSETS_FOLDER = "assets";
}
