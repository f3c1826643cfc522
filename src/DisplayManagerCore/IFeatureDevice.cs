using HP.ExternalDisplayControl.Interfaces;

namespace DisplayManagerCore
{
    /// <summary>
    /// Interface for Feature access to device
    /// </summary>
    public interface IFeatureDevice
    {
        /// <summary>
        /// HID service object for HID operations
        /// </summary>
        IDisplayControls GetDisplayControls();

        /// <summary>
        /// Gets the devide Id
        /// </summary>
        /// <returns>Device ID string</returns>
        string GetDeviceId();

        /// <summary>
        /// Get the feature definition which corresponds to the given feature
        /// </summary>
        /// <param name="feature">feature to get the definition for</param>
        /// <returns>Feature Definition</returns>
        FeatureDefinition GetFeatureDefinition(object feature);
    }
}
