using System;
using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// Wrapper for a Display
    /// </summary>
    public interface IDisplay : IDisposable
    {
        /// <summary>
        /// Requests a full update payload including all properties.
        /// </summary>
        /// <returns>Display info</returns>
        DisplayInfo CreateInfo();

        /// <summary>
        /// Get settings from the device cache
        /// </summary>
        /// <returns>All the display settings</returns>
        List<DisplaySetting> GetSettings();

        /// <summary>
        /// Gets the specified setting
        /// </summary>
        /// <param name="name">Name of the Feature</param>
        /// <returns>Display setting</returns>
        DisplaySetting GetSetting(string name);

        /// <summary>
        /// Sets the specified display setting to the value passed
        /// </summary>
        /// <param name="name">Name of the Feature</param>
        /// <param name="value">Value to Set</param>
        /// <returns>true if successful</returns>
        bool SetSetting(string name, object value);

        /// <summary>
        /// Gets the current firmware version
        /// </summary>
        /// <returns>String with firmware version</returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Checks for a new firmware version, if a new version is available, it is downloaded and stored
        /// </summary>
        /// <returns>True if success, False if there are any issues</returns>
        bool UpdateFirmwareVersion();

        /// <summary>
        /// Gets the current Display State
        /// </summary>
        /// <returns>Current state</returns>
        DisplayState GetState();

        /// <summary>
        /// Sets the current Display State
        /// </summary>
        /// <param name="state">current state</param>
        void SetState(DisplayState state);

        /// <summary>
        /// Waits for all display settings to be requested
        /// </summary>
        /// <param name="milliseconds">time in milliseconds to wait</param>
        void WaitForGetSettingsRequest(int milliseconds);
    }
}
