/*
 * Holds length limits for Zoom response and audio-device data as read-only fields.
 */
namespace CallControl.Plugin.Zoom
{
    public class Max_ResponseData
    {
        /// <summary>
        /// These are instance fields, so reading them requires creating an instance.
        /// </summary>
        public readonly int MAX_DEVICE_NAME_LEN = 100;
        public readonly int MAX_DEVICE_GUID_LEN = 100;
        public readonly int MAX_ERROR_INFO_LEN = 200;
        public readonly int MAX_SESSION_ID_LEN = 200;
    }

    public class Max_RAudioData
    {
        public readonly int MAX_USB_VID_LEN = 100;
        public readonly int MAX_USB_PID_LEN = 100;
    }
}
