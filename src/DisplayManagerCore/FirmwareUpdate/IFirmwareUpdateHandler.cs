using HP.ExternalDisplayControl.Interfaces;
using System;

namespace DisplayManagerCore.FirmwareUpdate
{
    /// <summary>
    /// The handler is disposable, so its owner must call Dispose. Status and progress arrive only
    /// through UpdateCallback, so subscribe before calling ExecuteFirmwareUpdate to receive reports
    /// from the start of the update.
    /// </summary>
    public interface IFirmwareUpdateHandler : IDisposable
    {
        /// <summary>
        /// A callback for the handler to communicate In-Progress, Completed, or Failed statuses as well as percentage progress
        /// Progress indicators are false if no tangible progress is possible, or true if there is progress to be made
        /// (Progress can NOT be accessed while DDCCI is locked)
        /// </summary>
        event Action<string, bool, bool> UpdateCallback;

        /// <summary>
        /// Execute the firmware update
        /// </summary>
        /// <param name="displayControls">Display Controls dll object</param>
        /// <param name="serial">Serial number of the monitor target</param>
        /// <returns>true if successful</returns>
        bool ExecuteFirmwareUpdate(IDisplayControls displayControls, string serial);

        /// <summary>
        /// Checks if there is a firmware update in progress
        /// </summary>
        /// <returns>true if there is a firmware update in progress, false otherwise</returns>
        bool IsFirmwareUpdateInProgress();
    }
}
