/*
 * Shows or hides camera framing controls according to the value of the "Camera Tracking Mode"
 * setting in the same list. The mode's ValueEnum selects a switch case, and each recognised case
 * sets Meta.Visible for all seven dependent settings: Pan, Tilt, Zoom, Camera Movement, Tracking
 * Speed, Frame Size and Maximum Zoom. Settings are found by exact name with FirstOrDefault, and a
 * missing one reaches the helper as null and is skipped. If there is no tracking mode setting, or
 * its value is unrecognised, no visibility changes and earlier values stay.
 */
using LensControlService.BraroRa;

using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Devices.Helpers
{
    /// <summary>
    /// All members are static and the class holds no fields, so calls can be repeated after any
    /// change to the tracking mode value.
    /// </summary>
    internal class TrackingModeDependentSettingsVisibilityProcessor
    {
        /// <summary>
        /// Changes the settings in place and returns nothing. If several settings share a name,
        /// only the first in list order is read or changed.
        /// </summary>
        public static void TryUpdate(List<Setting> settings)
        {
            var cameraTrackingMode = settings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
            if (cameraTrackingMode == null)
            {
                return;
            }

            // String cases compare ordinally and case-sensitively. A value that differs only in
            // case or spacing matches no case and leaves visibility as it was.
            switch (cameraTrackingMode.ValueEnum)
            {
                // Manual mode: Pan, Tilt and Zoom are shown and the four tracking tuning settings
                // are hidden.
                case "Off":
                    // Show
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), true);

                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), false);

                    // Each case returns directly, so nothing runs after the switch.
                    return;
                // Group Framing and Speaker Framing share one layout: all four tracking tuning
                // settings are shown and manual Pan, Tilt and Zoom are hidden.
                case "Group Framing":
                    // Show
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), true);

                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    return;
                case "Speaker Framing":
                    // Show
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), true);

                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    return;
                // Presenter and Gallery show only Tracking Speed and Frame Size. Camera Movement
                // and Maximum Zoom are hidden along with the manual controls.
                case "Presenter":
                    // Show
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), true);

                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), false);
                    return;
                case "Gallery":
                    // Show
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), true);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), true);

                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), false);
                    return;
                // People Framing and Conversation hide all seven dependent settings, so neither
                // manual nor tracking controls are offered.
                case "People Framing":
                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), false);
                    return;
                case "Conversation":
                    // Hide
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Pan"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tilt"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Zoom"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Camera Movement"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Tracking Speed"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Frame Size"), false);
                    TrySetVisibilityForSetting(settings.FirstOrDefault(s => s.Name == "Maximum Zoom"), false);
                    return;
            }
        }

        /// <summary>
        /// The null guard lets callers pass a FirstOrDefault result straight in, so a list without
        /// a given setting is skipped rather than failing. Only Meta.Visible is written; enablement
        /// and value are left alone.
        /// </summary>
        private static void TrySetVisibilityForSetting(Setting setting, bool visibility)
        {
            if (setting != null)
            {
                setting.Meta.Visible = visibility;
            }
        }
    }
}
