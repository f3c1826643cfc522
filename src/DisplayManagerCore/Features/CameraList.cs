using System;
using System.Collections.Generic;
using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.Defines;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Represents the "CamerasList" feature within the DisplayManagerCore application. This class inherits from EnumFeatureDefinition.
    /// </summary>
    /// <remarks>
    /// The CamerasList class is used to manage the list of cameras associated with the display.
    /// It supports operations such as retrieving, updating, and setting values for the camera list.
    /// </remarks>
    public class CamerasList : EnumFeatureDefinition
    {

        private IFeatureDevice _device;
        private IDisplayCamerasHandler _camerasHandler;


        /// <summary>
        /// Initializes a new instance of the <see cref="CamerasList"/> class.
        /// </summary>
        /// <param name="device">The feature device associated with this camera list. Must not be null.</param>
        /// <param name="camerasHandler">The display cameras handler. Must not be null.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="device"/> is null.</exception>
        public CamerasList(IFeatureDevice device, IDisplayCamerasHandler camerasHandler) : base(FeatureName.CamerasList, FeatureNameDefines.GetFeatureLabel(FeatureName.CamerasList))
        {

            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // Without a cameras handler the constructor stops here: the feature stays unsupported,
            // Initialize never runs and _camerasHandler remains null.
            if(camerasHandler == null)
            {
                return;
            }

            _camerasHandler = camerasHandler;

            // Matches the master feature by its raw numeric code instead of through
            // FeatureNameDefines. If the display does not list it, no subscription is made and the
            // feature stays unsupported.
            var displayControlFeature = _device.GetDisplayControls().GetSupportedFeatures(_device.GetDeviceId())?.Find(s => ((int)s.MasterFeature) == 0x04D3);
            if (displayControlFeature is null)
            {
                return;
            }

            // The device receives cameras handler updates only if it implements IDeviceObserver;
            // otherwise the as cast passes null.
            _camerasHandler.Subscribe(_device as Utils.IDeviceObserver);
            // Possible values come from the handler, not the display, so Initialize needs
            // _camerasHandler assigned first.
            Initialize();
            IsSupported = true;
        }

        /// <summary>
        /// Initializes the feature definition by updating its possible values and marking it as initialized.
        /// </summary>
        /// <remarks>
        /// This method prepares the feature for use by populating its possible values and 
        /// setting the <see cref="IsInitialized"/> property to <c>true</c>.
        /// </remarks>
        public override void Initialize()
        {
            // Requires a non-null _camerasHandler; the constructor calls this only after assigning
            // it.
            UpdatePossibleValues(_camerasHandler.GetCamerasList());
            IsInitialized = true;
        }

        /// <summary>
        /// Releases all resources used by this instance and unsubscribes it from the cameras handler.
        /// </summary>
        /// <remarks>
        /// This method ensures that the current instance is unsubscribed from the <see cref="_camerasHandler"/>,
        /// releases references to the device and cameras handler, and marks the instance as unsupported.
        /// It also calls the base class's <see cref="Dispose"/> method to release resources inherited from the base class.
        /// </remarks>
        public override void Dispose()
        {

            // The null-conditional call covers instances whose constructor returned before a
            // handler was stored. Unsubscribing happens before _device is cleared, because the
            // same observer reference is needed.
            _camerasHandler?.Unsubscribe(_device as Utils.IDeviceObserver);
            _camerasHandler = null;
            _device = null;
            IsSupported = false;
            base.Dispose();
        }


        /// <summary>
        /// Sets the value of the camera list and triggers a notification to update all settings.
        /// </summary>
        /// <remarks>
        /// This method validates the provided <paramref name="newValue"/>, updates the local value, 
        /// and triggers a notification to ensure all relevant settings are refreshed with the new value.
        /// </remarks>
        /// <param name="newValue">The new value to set for the camera list. This value must match a valid string representation.</param>
        /// <returns><c>true</c> if the value is successfully set and the notification is triggered; otherwise, <c>false</c>.</returns>
        public override bool SetValue(object newValue)
        {

            // Nothing is written to the display; the value is cached locally and then announced
            // through the handler together with the device id.
            if (!IsValidValue(newValue))
            {
                return false;
            }

            SetValueLocal(newValue);
            _camerasHandler.TriggerAllSettingsNotification(_device.GetDeviceId(), newValue.ToString());
            return true;
        }


        /// <summary>
        /// Retrieves the value of the camera list.
        /// </summary>
        /// <returns>The current value of the camera list as an object. This will typically be a string representation of the camera names.</returns>
        public override object GetValue()
        {
            // Returns Value directly rather than going through GetValueLocal.
            return Value;
        }

        /// <summary>
        /// Retrieves the feature value from the display.
        /// </summary>
        /// <param name="value">The output parameter that will contain the feature value if the operation succeeds.</param>
        /// <returns>
        /// This method always returns <c>false</c> as it is not implemented in this context.
        /// </returns>
        public override bool GetFeatureValueFromDisplay(out object value)
        {
            // The camera selection is never read from the display, so this never succeeds.
            value = null;
            return false; 
        }

        /// <summary>
        /// Sets the feature value to the display. This method is not applicable for this feature and will always return <c>false</c>.
        /// </summary>
        /// <param name="newValue">The value to be set to the display. This parameter is ignored in this implementation.</param>
        /// <returns><c>false</c> because this feature does not support setting values to the display.</returns>
        public override bool SetFeatureValueToDisplay(object newValue)
        {
            return false;
        }



        /// <summary>
        /// Updates the list of possible camera values for the feature.
        /// </summary>
        /// <param name="possibleValues">A list of camera values to be set as possible values.</param>
        public void UpdateList(List<string> possibleValues)
        {
            // Store the current value before updating possible values
            var previousValue = GetValue();

            // Update the possible values
            UpdatePossibleValues(possibleValues);
            // Retrieve the new value after updating possible values
            var currentValue = GetValue();

            // Compare the previous value with the current value
            if (previousValue != currentValue)
            {
                // If the value has changed, trigger all settings notification
                if (currentValue is string newValue && !string.IsNullOrEmpty(newValue))
                {
                    // Only a changed, non-empty string value is announced; a value cleared by the
                    // new list triggers no notification.
                    Serilog.Log.Information($"CamerasList feature value changed from '{previousValue}' to '{currentValue}'. Triggering notification.");
                    _camerasHandler.TriggerAllSettingsNotification(_device.GetDeviceId(), newValue);
                }
            }

        }

    }

}
