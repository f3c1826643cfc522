using System;
using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// Display Manager is a simplified interface connecting display settings to communication between displays over the HID USB interface
    /// </summary>
    public interface IDisplayManager : IDisposable
    {
        /// <summary>
        /// Event Handler
        /// </summary>
        event Action<CallbackEvent> EventHandler;

        /// <summary>
        /// Obtains a List of Displays, Serial numbers included, available to be configured.
        /// </summary>
        /// <returns> List of strings containing display IDs </returns>
        List<DisplayInfo> GetDisplays();

        /// <summary>
        /// Returns a list of the current display settings for a given HID device.
        /// </summary>
        /// <remarks>Indpendent of the FW version, this should allways return a list of all 
        /// possible settings and denote when they are not supported.</remarks>
        /// <param name="serialNumber">Serial Number of a HID device</param>
        /// <returns>List of the current display settings</returns>
        List<DisplaySetting> GetDisplaySettings(string serialNumber);

        /// <summary>
        /// Gets the display setting for a given device.
        /// </summary>
        /// <remarks>This function will NOT query the device and will return the cache that is updated by the notification event handler</remarks>
        /// <param name="serialNumber">Serial Number of a HID device</param>
        /// <param name="name">Name of the Feature</param>
        /// <returns>Display setting</returns>
        DisplaySetting GetDisplaySetting(string serialNumber, string name);

        /// <summary>
        /// This function pushes display settings to the device
        /// </summary>
        /// <remarks>
        /// Push requested setting and value over communication interface
        /// </remarks>
        /// <param name="serialNumber">Serial Number of a HID device</param>
        /// <param name="name">Name of the Feature</param>
        /// <param name="value">Value to Set</param>
        /// <returns>The result of the commit</returns>
        bool SetDisplaySetting(string serialNumber, string name, object value);

        /// <summary>
        /// Checks for a new firmware version
        /// </summary>
        /// <param name="serialNumer">Serial Number of a HID device</param>
        /// <param name="firmwareVersion">String object with the firmware version</param>
        /// <returns>true if a new version is available false otherwise</returns>
        bool CheckFirmwareUpdateAvailability(string serialNumer, out string firmwareVersion);

        /// <summary>
        /// Initiates the update on the target device
        /// </summary>
        /// <remarks>
        /// Initiates the update on the target device
        /// Will trigger <see cref="EventHandler"/>
        /// </remarks>
        /// <param name="serialNumer">Serial Number of a HID device</param>
        /// <returns>true if the device is successfully updated false otherwise</returns>
        bool ExecuteFirmwareUpdate(string serialNumer);

        /// <summary>
        /// Initializes the feature handlers and prepares the display manager to receive commands
        /// </summary>
        void Init();
    }
}
