/*
 * Translates tracking-mode names between camera-side labels and UI values with two fixed
 * dictionaries; GetTrackingModeForLibrary uses only the UI-to-camera map.
 */
using System.Collections.Generic;

namespace LensControlService.Utilities
{
    public static class CameraTrackingMode
    {
        public static readonly Dictionary<string, string> TrackingModeMapCameraToUiValues = new()
        {
            {"Off", "off"},
            {"Group Framing", "group"},
            {"Speaker Framing", "speaker"},
            {"People Framing", "gallery"},
            {"Conversation", "conversation"},
            {"Presenter", "presenter"},
            {"Gallery", "gallery"}
        };

        /// <summary>
        /// Not the inverse of the map above: "group" maps to "Group" rather than "Group Framing",
        /// and "gallery" maps back only to "Gallery", although two camera labels produce it.
        /// </summary>
        public static readonly Dictionary<string, string> TrackingModeMapUiToCameraValues = new()
        {
            {"off", "Off"},
            {"group", "Group"},
            {"speaker", "Speaker"},
            {"gallery", "Gallery"},
            {"conversation", "Conversation"},
            {"presenter", "Presenter"},
        };

        /// <summary>
        /// The lookup is case-sensitive and an unknown key comes back unchanged, e.g. "Group" stays
        /// "Group"; a null key throws ArgumentNullException from the dictionary.
        /// </summary>
        public static string GetTrackingModeForLibrary(string key)
        {
            if (TrackingModeMapUiToCameraValues.TryGetValue(key, out var value))
            {
                return value;
            }
            return key;
        }
    }
}
