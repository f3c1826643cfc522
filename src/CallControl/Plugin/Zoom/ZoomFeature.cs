/*
 * Defines Zoom SDK feature flags, each a single bit, so several can be OR-combined into one long
 * mask.
 */
using System.Security.Cryptography.X509Certificates;

namespace CallControl.Plugin.Zoom
{
    public class ZoomFeature
    {
        /// <summary>
        /// Each shift is computed as an int and then widened to long; bits 0 to 9 fit easily.
        /// Example: AudioFunc | CameraFunc = 2 | 16 = 18.
        /// </summary>
        public static readonly long ZoomFeature_IMPresence = 1 << 0;
        public static readonly long ZoomFeature_AudioFunc = 1 << 1;
        public static readonly long ZoomFeature_ScreenShareFunc = 1 << 2;
        public static readonly long ZoomFeature_ConfChatFunc = 1 << 3;
        public static readonly long ZoomFeature_CameraFunc = 1 << 4;
        public static readonly long ZoomFeature_ConfAudioFunc = 1 << 5;
        public static readonly long ZoomFeature_ConfEventFunc = 1 << 6;
        public static readonly long ZoomFeature_PTEventFunc = 1 << 7;
        public static readonly long ZoomFeature_ConfDeviceFunc = 1 << 8;
        public static readonly long ZoomFeature_UIControlStatusFunc = 1 << 9;
    }
}
