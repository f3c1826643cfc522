/*
 * Holds version strings for six components as an immutable record. It can be built empty or copied
 * from another instance.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Represents a version of a LENS component, e.g Base
    /// </summary>
    public record ComponentVersions
    {
        public string Base { get; init; }
        public string Bluetooth { get; init; }
        public string Headset { get; init; }
        public string Pic { get; init; }
        public string Tuning { get; init; }
        public string Usb { get; init; }

        /// <summary>
        /// Copies each of the six values from other. Strings are immutable, so the copy shares no
        /// mutable state. A null other throws NullReferenceException.
        /// </summary>
        public ComponentVersions(ComponentVersions other)
        {
            Base = other.Base;
            Bluetooth = other.Bluetooth;
            Headset = other.Headset;
            Pic = other.Pic;
            Tuning = other.Tuning;
            Usb = other.Usb;
        }

        /// <summary>
        /// Starts every version as an empty string rather than null, so a default instance never
        /// holds null versions.
        /// </summary>
        public ComponentVersions()
        {
            Base = string.Empty;
            Bluetooth = string.Empty;
            Headset = string.Empty;
            Pic = string.Empty;
            Tuning = string.Empty;
            Usb = string.Empty;
        }
    }
}
