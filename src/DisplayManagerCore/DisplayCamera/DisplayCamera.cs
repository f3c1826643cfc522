using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using HP.ExternalDisplayControl.Enumerations.Camera;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Interfaces;
using DisplayManagerCore.Utils;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Camera device whose features are looked up by enum value or by display label. It registers
    /// itself with OSD sync when constructed and unregisters on Dispose.
    /// </summary>
    public class DisplayCamera : IFeatureDevice, IFeatureSyncDevice, IDisposable
    {
        protected readonly Dictionary<CameraFeatureName, FeatureDefinition> _features;
        protected readonly Dictionary<string, CameraFeatureName> _featuresByName;
        protected readonly HP.ExternalDisplayControl.DisplayControls _displayControls;
        public string _deviceId { get; }
        public string _name { get; }
        public string _vid { get; }
        public string _pid { get; }
        public string _devicePath { get; private set; }

        protected readonly Action<string, DisplaySetting> _notifyUpdate;
        // Constructor for the DisplayCamera class.
        public DisplayCamera(
            IDisplayControls displayControls,
            string name,
            string devicePath,
            Array cameraFeatureList,
            Action<string, DisplaySetting> notifyUpdate
        )
        {
            _name = name ?? throw new ArgumentNullException(nameof(name));
            (_vid, _pid) = DisplayManagerCore.Utils.UsbMethods.ExtractVidPid(devicePath);
            if (string.IsNullOrEmpty(_vid) || string.IsNullOrEmpty(_pid))
            {
                throw new ArgumentException("Invalid device path: VID or PID not found.");
            }
            // The id is built from name, VID and PID. For example, name "Cam", VID "1234" and PID
            // "5678" give "Cam (1234:5678)". It is used in gate labels and update notifications.
            // GetDeviceId() returns the device path instead.
            _deviceId = GetDeviceId(_vid, _pid, _name);
            // Only the concrete DisplayControls type is accepted. Any other IDisplayControls
            // implementation throws ArgumentNullException, the same as null.
            _displayControls = displayControls as DisplayControls ?? throw new ArgumentNullException(nameof(displayControls));
            _devicePath = devicePath ?? throw new ArgumentNullException(nameof(devicePath));
            _features = new Dictionary<CameraFeatureName, FeatureDefinition>();
            _featuresByName = new Dictionary<string, CameraFeatureName>();

            // Each element is cast to CameraFeatureName, so an element of another type throws
            // InvalidCastException. Dependencies are handled with a null callback before the
            // definition exists.
            foreach (CameraFeatureName cameraFeature in cameraFeatureList)
            {
                CameraFeatureDependencyDefines.HandleCameraDependentFeatures(GetDeviceId(), this, cameraFeature, null);
                FeatureDefinition featureDefinition = DisplayCameraFeatureFactory.CreateFeatureDefinition(this, cameraFeature);

                // Features the factory does not map are skipped. A duplicate enum value or a
                // duplicate label makes Add throw.
                if (featureDefinition != null)
                {
                    _features.Add(cameraFeature, featureDefinition);
                    _featuresByName.Add(featureDefinition.Label, cameraFeature);
                }
            }
            _notifyUpdate = notifyUpdate;
            // Registration comes last so sync only sees a fully built feature set. The method is
            // virtual and called from the constructor, so an override runs before a derived
            // constructor body.
            EnableOSDSync();
        }

        // GetFeatures method to retrieve the list of features associated with this camera.
        public List<object> GetFeatures()
        {
            // The enum keys are returned boxed as objects.
            return _features.Keys.Cast<object>().ToList();  
        }

        // GetDisplayControls method to access the display controls for this camera.
        public IDisplayControls GetDisplayControls()
        {
            return _displayControls;
        }

        // GetDeviceId method to retrieve the unique identifier for this camera.
        public string GetDeviceId()
        {
            return _devicePath;
        }

        // GetVCPSubFunctionString method to retrieve additional information about a specific VCP feature.
        public bool GetVCPSubFunctionString(object feature, object value, out string strValue)
        {
            strValue = string.Empty;
            return true;
        }

        // GetVCPSubFunctionBool method to retrieve additional information about a specific VCP feature.
        public bool GetVCPSubFunctionBool(object feature, object value, out bool boolValue)
        {
            boolValue = false;

            return true;
        }

        /// <summary>
        /// Disposes the camera, disabling OSD sync and clearing feature dictionaries.
        /// </summary>
        public void Dispose()
        {
            // Sync is disabled before the path is cleared, because RemoveDevice is keyed by
            // GetDeviceId(), which returns the path.
            DisableOSDSync();

            _features.Clear();
            _devicePath = null;

        }

        /// <summary>
        /// Enables OSD sync and adds the camera to the sync list
        /// </summary>
        protected virtual void EnableOSDSync()
        {
            OSDSyncManager.AddDevice(this);
        }

        /// <summary>
        /// Disables OSD sync and removes the camera from the sync list
        /// </summary>
        protected virtual void DisableOSDSync()
        {
            OSDSyncManager.RemoveDevice(GetDeviceId());
        }

        /// <summary>
        /// Sets the value of a specific feature on the camera.
        /// </summary>
        /// <param name="featureName">The name of the feature to set.</param>
        /// <param name="value">The value to set for the feature.</param>
        /// <returns></returns>
        public bool SetFeatureValue(string featureName, object value)
        {
            // Validate input
            if (string.IsNullOrEmpty(featureName))
            {
                return false;
            }
            // Check if the feature exists in the dictionary
            if (!_featuresByName.TryGetValue(featureName, out var feature))
            {
                return false;
            }
            if (!_features.TryGetValue(feature, out var definition))
            {
                return false;
            }
            bool isSuccess;
            // A null gate means access was not obtained, and the device is not touched.
            using (var gate = DisplayControlsGate.Acquire($"{_deviceId}/SetFeatureValue/{featureName}"))
            {
                if (gate == null)
                {
                    return false;
                }
                isSuccess = definition.SetValue(value);
            }
            // Dependent features are updated on a thread-pool task after the gate is released.
            // This runs even when SetValue failed, and the caller does not wait for it.
            Task.Run(() =>
            {
                CameraFeatureDependencyDefines.HandleCameraDependentFeatures(_deviceId, this, feature, _notifyUpdate);
            });

            return isSuccess;
        }

        /// <summary>
        /// Gets the setting for a specific feature on the camera.
        /// </summary>
        /// <param name="featureName">The name of the feature to get the setting for.</param>
        /// <returns></returns>
        public DisplaySetting GetSetting(string featureName)
        {
            if (string.IsNullOrEmpty(featureName))
            {
                return null;
            }
            // Check if the feature exists in the dictionary
            if (!_featuresByName.TryGetValue(featureName, out var feature))
            {
                return null;
            }
            // Check if the feature exists in the dictionary
            if (!_features.TryGetValue(feature, out var featureDefinition))
            {
                return null;
            }

            // The lookup goes from label to enum value, then from enum value to definition.
            return DisplaySettingBuilder.CreateSetting(featureDefinition);
        }

        /// <summary>
        /// Gets the settings for the camera.
        /// </summary>
        /// <returns></returns>
        public List<DisplaySetting> GetSettings()
        {
            var settings = new List<DisplaySetting>();

            foreach (var feature in _features.Values)
            {
                // Create a DisplaySetting for the current feature
                var setting = DisplaySettingBuilder.CreateSetting(feature);
                if (setting != null)
                {
                    settings.Add(setting);
                }
            }
            return settings;
        }

        /// <summary>
        /// Constructs a deviceId using vid, pid, and name
        /// </summary>
        private static string GetDeviceId(string vid, string pid, string name)
        {
            return $"{name} ({vid}:{pid})";
        }

        /// <summary>
        /// Gets the feature definition for a specific feature.
        /// </summary>
        /// <param name="feature">The feature to get the definition for.</param>
        /// <returns></returns>
        public FeatureDefinition GetFeatureDefinition(object feature)
        {
            if (feature is CameraFeatureName cameraFeature)
            {
                if (_features.TryGetValue(cameraFeature, out var definition))
                {
                    return definition;
                }
            }
            return null;
        }
        /// <summary>
        /// Anything that is not a CameraFeatureName maps to Unknown. That only resolves if Unknown
        /// was in the feature list.
        /// </summary>
        private CameraFeatureName GetFeatureName(object feature)
        {
            CameraFeatureName featureName;
            if (feature is CameraFeatureName cameraFeatureName)
            {
                featureName = cameraFeatureName;
            }
            else
            {
                return CameraFeatureName.Unknown;
            }
            return featureName;
        }

        /// <summary>
        /// Checks if the value of a specific feature for synchronization.
        /// This method retrieves the current value of a feature from the display device and compares it with its setting on the application.
        /// </summary>
        /// <param name="featureName">The name of the feature to check.</param>
        /// <param name="val">The value to check.</param>
        /// <returns>True if the value for the feature is different, otherwise false.</returns>
        public bool CheckFeatureValueForUpdate(object featureName, out object val)
        {
            if (!_features.TryGetValue(GetFeatureName(featureName), out var featureDefinition))
            {
                val = null;
                return false;
            }

            object featureValueFromCamera, value;
            using (var gate = DisplayControlsGate.Acquire($"{_deviceId}/CheckFeatureValueForUpdate/{featureName}"))
            {
                if (gate == null)
                {
                    val = null;
                    return false;
                }
                // The result is true only when the feature is visible, both reads succeed and the
                // values differ. Short-circuiting skips the device read for hidden features.
                if (!featureDefinition.IsVisible || !GetFeatureValueFromCamera(featureDefinition, out featureValueFromCamera) || !GetFeatureValue(featureDefinition, out value) || Comparator.AreValuesEqual(value, featureValueFromCamera))
                {
                    val = null;
                    return false;
                }
            }
            // If the values are different, return true
            val = featureValueFromCamera;
            return true;
        }

        /// <summary>
        /// Gets the value of a specific feature from the camera display.
        /// </summary>
        /// <param name="featureDefinition"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool GetFeatureValueFromCamera(FeatureDefinition featureDefinition, out object value)
        {
            if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out value))
            {
                value = null;
                return false;
            }
            if (!featureDefinition.IsValidValue(value))
            {
                return false;
            }
            return true;
        }

        private bool GetFeatureValue(FeatureDefinition featureDefinition, out object value)
        {
            value = featureDefinition.GetValue();
            return true;
        }

        /// <summary>
        /// Used to update actual feature value on physical display device
        /// to the value set by the user on the UI.
        /// </summary>
        public bool FeatureValueChanged(object featureName, object val)
        {
            // The device already holds val here. Only the local value is updated, then listeners
            // and dependents are notified synchronously and without the gate.
            if (!_features.TryGetValue(GetFeatureName(featureName), out var featureDefinition))
            {
                return false;
            }

            if (!featureDefinition.SetValueLocal(val))
            {
                return false;
            }

            _notifyUpdate?.Invoke(_deviceId, DisplaySettingBuilder.CreateSetting(featureDefinition));
            CameraFeatureDependencyDefines.HandleCameraDependentFeatures(_deviceId, this, GetFeatureName(featureName), _notifyUpdate);

            return true;
        }
    }
}
