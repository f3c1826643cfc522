/*
 * Holds fixed label sets as static members: two camera movement option lists, one lowercase and
 * one capitalized with an extra "default" entry, plus two anti-flicker frequency constants and a
 * three-entry anti-flicker value array.
 */
namespace LensControlService.Utilities
{
    public static class CameraMovementOptions
    {
        public static readonly string[] CameraMovemementOptionsOnCloudUi = ["cut", "auto pan"];
        public static readonly string[] CameraMovemementOptionsInClockwork = ["Cut", "Auto Pan", "default"];
    }

    public static class AntiFlickerOptions
    {
        public const string AF50Hz = "50Hz";
        public const string AF60Hz = "60Hz";
        public static readonly string[] AntiFlickerOptionValuesForCloud = ["1", "2", "1"];
    }
}
