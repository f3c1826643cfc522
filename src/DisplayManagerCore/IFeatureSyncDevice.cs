using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// Interface for Feature synchronization with device
    /// </summary>
    public interface IFeatureSyncDevice
    {
        /// <summary>
        /// Gets the device id
        /// </summary>
        /// <returns>Device ID string</returns>
        string GetDeviceId();

        /// <summary>
        /// Gets the list of features
        /// </summary>
        /// <returns>List of feature names</returns>
        List<object> GetFeatures();

        /// <summary>
        /// Checks if the value of the requested feature has changed on the device
        /// </summary>
        /// <param name="featureName">feature to check</param>
        /// <param name="val">The feature value</param>
        /// <returns>true if val contains a valid value</returns>
        bool CheckFeatureValueForUpdate(object featureName, out object val);

        /// <summary>
        /// Notifies the device that the feature value has changed on the PC
        /// </summary>
        /// <param name="featureName">Feature that has changed</param>
        /// <param name="val">The value of the feature</param>
        /// <returns>true if the device has been successfully notified</returns>
        bool FeatureValueChanged(object featureName, object val);
    }
}
