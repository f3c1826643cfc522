 /*
  * Wraps one external monitor, keyed by its serial number, as a device whose named settings come
  * from feature definitions and, when a camera list feature exists, from the selected camera. The
  * constructor builds the feature table from the requested list and skips features that are null,
  * unsupported or fail to build. It then resolves dependencies, reads the firmware version and
  * registers the display with the OSD sync manager and the firmware update monitor; Dispose undoes
  * those registrations and disposes the features. Reads and writes to the display go through
  * DisplayControlsGate. Callers use CheckFeatureValueForUpdate to compare a live value with the
  * cached one and FeatureValueChanged to store it and raise FeatureUpdateEvent, while camera
  * notifications arrive through ProcessNotification.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Text.RegularExpressions;
 using System.Threading;
 using System.Threading.Tasks;
 using DisplayManagerCore.Defines;
 using DisplayManagerCore.DisplayCamera;
 using DisplayManagerCore.Features;
 using DisplayManagerCore.FirmwareUpdate;
 using DisplayManagerCore.Utils;
 using HP.ExternalDisplayControl.Enumerations;
 using HP.ExternalDisplayControl.Interfaces;
 using HP.ExternalDisplayControl.Model;
 using Serilog;

 namespace DisplayManagerCore
{
    public class Display : IDisplay, IDisposable, IFeatureSyncDevice, IFeatureDevice, DisplayManagerCore.Utils.IDeviceObserver
    {
        /// <summary>
        /// A value read from the display equal to 0xAAAA (43690) is treated by IsOSDOpen as a
        /// marker, not as a real feature value, and the read is discarded.
        /// </summary>
        private const int OSDIndicationValue = 0xAAAA;

        private readonly string _serialNumber;
        private readonly string _vendorId;
        private readonly string _productId;
        private readonly string _manufacturer;
        private readonly string _name;
        /// <summary>
        /// The two dictionaries are filled together in the constructor: _featureNames maps a
        /// feature's label to its enum key, and _features maps that key to the definition, so a
        /// string name needs both lookups.
        /// </summary>
        protected readonly Dictionary<FeatureName, FeatureDefinition> _features;
        protected readonly Dictionary<string, FeatureName> _featureNames;
        private readonly IDisplayControls _displayControls;
        private readonly IDisplayCamerasHandler _camerasHandler;
        /// <summary>
        /// Invoked with the serial number and the changed setting; the null-conditional calls skip
        /// it when nothing is attached, and it is also handed to the dependency handler.
        /// </summary>
        public Action<string, DisplaySetting> FeatureUpdateEvent;

        private DisplayState _state;
        private string _firmwareVersion = string.Empty;
        /// <summary>
        /// Set at the end of each successful GetSettings; being auto-reset, each signal releases
        /// only one WaitForGetSettingsRequest call.
        /// </summary>
        private readonly AutoResetEvent _settingsRequestEvent = new AutoResetEvent(false);

        public Display(MonitorInfo info, IDisplayControls displayControls, IDisplayCamerasHandler camerasHandler, List<FeatureName> featureCollection)
        {
            // The serial number is required because it names the gates, the sync and firmware
            // registrations, and every log line; a null info fails here as well.
            _displayControls = displayControls ?? throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");
            _serialNumber = info?.SerialNumber;
            if (string.IsNullOrEmpty(_serialNumber))
            {
                throw new ArgumentNullException("SerialNumber", "Display serial number cannot be null or empty.");
            }
            _camerasHandler = camerasHandler;

            // The remaining fields fall back to empty strings when info is null, and the product
            // id is the code string with "0x" prepended, e.g. "1A2B" becomes "0x1A2B", or just
            // "0x" if absent.
            _vendorId = DisplayVendorIdDefines.GetVendorID(info?.Manufacturer ?? string.Empty);
            _productId = "0x" + (info?.ProductCodeIDString ?? string.Empty); ;
            _manufacturer = info?.Manufacturer ?? string.Empty;
            _name = info?.UserFriendlyName ?? string.Empty;

            _state = DisplayState.Online;

            _features = new Dictionary<FeatureName, FeatureDefinition>();
            _featureNames = new Dictionary<string, FeatureName>();


            // Each requested feature is handled on its own, so one failure is logged and the loop
            // continues; a duplicate FeatureName or label makes Add throw, and that is logged too.
            foreach (FeatureName feature in featureCollection)
            {
                try
                {
                    FeatureDefinition fd = FeatureDefinitionFactory.CreateFeatureDefinition(this, _camerasHandler, feature);
                    if (fd == null)
                    {
                        continue;
                    }
                    if (!fd.IsSupported)
                    {
                        Log.Information($"Feature '{fd.Label}' is not supported on display '{_serialNumber}'. Skipping feature addition.");
                        // Unsupported definitions are disposed here because they never enter
                        // _features and so would not be reached by Dispose.
                        fd.Dispose(); // Dispose the feature if it's not supported
                        continue;
                    }
                    _features.Add(feature, fd);
                    _featureNames.Add(fd.Label, feature);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception while creating feature definition for feature '{feature}' on display '{_serialNumber}': {ex.Message}");
                }
            }
            // Dependencies are resolved only after every feature exists, with a null callback so
            // no update event is raised during construction.
            foreach (FeatureName feature in _features.Keys)
            {
                FeatureDependencyDefines.HandleDependentFeatures(this, feature, null);
            }
            // A failed firmware read is only logged; the version then stays empty until a later
            // successful UpdateFirmwareVersion.
            UpdateFirmwareVersion();

            // Registration comes last, so the sync manager and monitor only see a display whose
            // features are complete.
            EnableOSDSync();
            EnableFirmwareUpdateMonitoring();
        }

        /// <summary>
        /// Unregistering first stops the sync manager and monitor from reaching this display before
        /// its features are disposed and cleared.
        /// </summary>
        public virtual void Dispose()
        {
            DisableOSDSync();
            DisableFirmwareUpdateMonitoring();
            foreach (KeyValuePair<FeatureName, FeatureDefinition> feature in _features)
            {
                feature.Value.Dispose();
            }
            _features.Clear();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Virtual so a subclass can replace or skip the registrations that the constructor and
        /// Dispose perform.
        /// </summary>
        protected virtual void EnableOSDSync()
        {
            OSDSyncManager.AddDevice(this);
        }
        protected virtual void DisableOSDSync()
        {
            OSDSyncManager.RemoveDevice(_serialNumber);
        }

        protected virtual void EnableFirmwareUpdateMonitoring()
        {
            FirmwareUpdateMonitor.AddSerial(_serialNumber);
        }
        protected virtual void DisableFirmwareUpdateMonitoring()
        {
            FirmwareUpdateMonitor.RemoveSerial(_serialNumber);
        }

        public string GetFirmwareVersion()
        {
            return _firmwareVersion;
        }
        public string GetDisplayName()
        {
            return _name;
        }
        public string GetProductId()
        {
            return _productId;
        }
        public string GetManufacturer()
        {
            return _manufacturer;
        }
        public string GetVendorId()
        {
            return _vendorId;
        }
        public string GetDeviceId()
        {
            return _serialNumber;
        }
        public DisplayState GetState()
        {
            return _state;
        }

        /// <summary>
        /// Any object that is not a FeatureName maps to Unknown, so a string label such as
        /// "Brightness" finds nothing in _features.
        /// </summary>
        private FeatureName GetFeatureName(object feature)
        {
            if (feature is FeatureName featureName)
                return featureName;
            else
                return FeatureName.Unknown;
        }
        public void SetState(DisplayState state)
        {
            _state = state;
        }

        public IDisplayControls GetDisplayControls()
        {
            return _displayControls;
        }

        private bool IsCameraSupported()
        {
            return _features.ContainsKey(FeatureName.CamerasList);
        }

        /// <summary>
        /// Returns the cached value held by the definition and never fails, unlike the live read
        /// below.
        /// </summary>
        private bool GetFeatureValue(FeatureDefinition featureDefinition, out object? value)
        {
            value = featureDefinition.GetValue();
            return true;
        }
        /// <summary>
        /// A live read passes three checks in order: the read must succeed, the value must not be
        /// the OSD marker, and the definition must accept it. A failed read nulls the value, while
        /// the other two failures leave the read value in place.
        /// </summary>
        private bool GetFeatureValueFromDisplay(FeatureDefinition featureDefinition, out object? value)
        {
            if (featureDefinition == null || !featureDefinition.GetFeatureValueFromDisplay(out value))
            {
                value = null;
                return false;
            }
            if (IsOSDOpen(value))
            {
                Log.Warning($"{_serialNumber} - OSD is open, skipping value update for feature '{featureDefinition.Label}'.");
                return false;
            }
            if (!featureDefinition.IsValidValue(value))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Matches the marker as an int, as a VCPSubFunction cast to int, or as any such element of
        /// a List&lt;object&gt;; other types, e.g. a long 0xAAAA, return false.
        /// </summary>
        private bool IsOSDOpen(object? val)
        {
            if (val is int intValue && intValue == OSDIndicationValue)
            {
                return true;
            }
            if (val is HP.ExternalDisplayControl.Enumerations.VCPSubFunction subFunctionValue && (int)subFunctionValue == OSDIndicationValue)
            {
                return true;
            }
            if (val is List<object> valueList)
            {
                foreach (object item in valueList)
                {
                    if (item is int intItem && intItem == OSDIndicationValue)
                    {
                        return true;
                    }
                    if (item is HP.ExternalDisplayControl.Enumerations.VCPSubFunction subFunctionItem && (int)subFunctionItem == OSDIndicationValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        private bool GetFeatureDefinition(string name, out FeatureDefinition? featureDefinition)
        {
            featureDefinition = null;
            return _featureNames.TryGetValue(name, out FeatureName featureName) &&
                   _features.TryGetValue(featureName, out featureDefinition);
        }


        /// <summary>
        /// Display features are written while the gate is held; a null gate means the channel is
        /// busy, so nothing is written and false is returned. The gate is disposed before dependent
        /// features are updated on a background task, and true is returned without waiting for that
        /// task.
        /// </summary>
        public bool SetSetting(string name, object? value)
        {
            if (GetFeatureDefinition(name, out FeatureDefinition featureDefinition))
            {
                bool result;
                using (var gate = DisplayControlsGate.Acquire($"{_serialNumber}/SetSetting/{name}"))
                {
                    if (gate == null)
                    {
                        Log.Warning($"DDC/CI channel busy, skipping SetSetting '{name}' on display '{_serialNumber}'.");
                        return false;
                    }
                    result = featureDefinition.SetValue(value);
                }
                if (!result)
                {
                    Log.Error($"Failed to set value for feature '{featureDefinition.Label}' on display '{_serialNumber}'.");
                    return false;
                }

                Task.Run(() =>
                {
                    //update dependent features and notify
                    FeatureDependencyDefines.HandleDependentFeatures(this, GetFeatureName(featureDefinition.Name), this.FeatureUpdateEvent);
                });

                return true;
            }
            // A name that is not a display feature but is a camera feature goes to the camera
            // currently selected in the CamerasList feature, taken as a string.
            if (IsCameraSupported() && CameraFeatureNameDefines.IsCameraFeature(name))
            {
                _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camera);
                Log.Information($"Setting camera feature '{name}' on camera '{camera.GetValue()}'.");
                return _camerasHandler.SetCameraSetting(camera.GetValue() as string, name, value);
            }
            Log.Error($"Feature '{name}' not found on display '{_serialNumber}'.");
            return false;
        }

        /// <summary>
        /// The gate is held for the whole lookup and build, and any exception is logged and turned
        /// into a null result.
        /// </summary>
        public DisplaySetting? GetSetting(string name)
        {
            using var gate = DisplayControlsGate.Acquire($"{_serialNumber}/GetSetting/{name}");
            try
            {
                if (GetFeatureDefinition(name, out FeatureDefinition? fd))
                {
                    return DisplaySettingBuilder.CreateSetting(fd);
                }
                if (IsCameraSupported() && CameraFeatureNameDefines.IsCameraFeature(name))
                {
                    _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camera);
                    return _camerasHandler.GetCameraSetting(camera?.GetValue() as string, name);
                }
                Log.Error($"Feature '{name}' not found on display '{_serialNumber}'.");
                return null;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while getting setting '{name}' on display '{_serialNumber}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Display settings come first, skipping those the builder returns as null, and camera
        /// settings are then appended. Only the success path signals _settingsRequestEvent, and a
        /// failure returns an empty list.
        /// </summary>
        public List<DisplaySetting> GetSettings()
        {
            using var gate = DisplayControlsGate.Acquire($"{_serialNumber}/GetSettings");
            try
            {
                List<DisplaySetting> settings = new List<DisplaySetting>();
                foreach (var feature in _features)
                {
                    DisplaySetting? setting = DisplaySettingBuilder.CreateSetting(feature.Value);

                    if (setting != null) 
                    { 
                        settings.Add(setting);
                    }
                }

                if (IsCameraSupported())
                {
                    _features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition? camera);
                    List<DisplaySetting>? cameraSettings = _camerasHandler?.GetCameraSettings(camera?.GetValue() as string);

                    if (cameraSettings != null && cameraSettings.Count > 0)
                    {
                        settings.AddRange(cameraSettings);
                    }
                }

                _settingsRequestEvent.Set();
                return settings;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while getting settings on display '{_serialNumber}': {ex.Message}");
                return new List<DisplaySetting>();
            }
        }
        /// <summary>
        /// Returns when the next successful GetSettings signals or the timeout passes; a signal set
        /// earlier is kept and returns at once, and the WaitOne result is dropped, so a timeout
        /// cannot be told apart.
        /// </summary>
        public void WaitForGetSettingsRequest(int timeoutMilliseconds)
        {
            _settingsRequestEvent.WaitOne(timeoutMilliseconds);
        }

        public DisplayInfo CreateInfo()
        {
            // The serial number fills both DeviceId and SerialNumber.
            return new DisplayInfo()
            {
                DeviceId = GetDeviceId(),
                FirmwareVersion = GetFirmwareVersion(),
                Manufacturer = GetManufacturer(),
                ProductId = GetProductId(),
                ProductName = GetDisplayName(),
                SerialNumber = GetDeviceId(),
                VendorId = GetVendorId(),
                State = GetState()
            };
        }

        /// <summary>
        /// Stores a value reported from outside into the feature's local state, then raises the
        /// event for this feature before updating its dependents. It returns false for an unknown
        /// feature or a rejected value, and no event is raised in that case.
        /// </summary>
        public bool FeatureValueChanged(object featureName, object val)
        {
            if (!_features.TryGetValue(this.GetFeatureName(featureName), out FeatureDefinition feature))
            {
                return false;
            }
            if (!feature.SetValueLocal(val))
            {
                return false;
            }

            this.FeatureUpdateEvent?.Invoke(_serialNumber,DisplaySettingBuilder.CreateSetting(feature));
            FeatureDependencyDefines.HandleDependentFeatures(this, GetFeatureName(featureName), this.FeatureUpdateEvent);

            return true;
        }

        /// <summary>
        /// Returns true only when the live read passes the checks and differs from the cached
        /// value, with val holding the new value. For example, with 50 cached, a read of 60 gives
        /// true and 60, while a read of 50 gives false and null. A busy gate or an exception also
        /// gives false.
        /// </summary>
        public bool CheckFeatureValueForUpdate(object featureName, out object? val)
        {
            using var gate = DisplayControlsGate.Acquire($"{_serialNumber}/CheckFeatureValueForUpdate/{featureName}");
            if (gate == null)
            {
                val = null;
                return false;
            }
            try
            {
                if (!_features.TryGetValue(this.GetFeatureName(featureName), out FeatureDefinition? featureDefinition))
                {
                    val = null;
                    return false;
                }
                if (!GetFeatureValueFromDisplay(featureDefinition, out val) || !GetFeatureValue(featureDefinition, out object? oldVal) || DisplayManagerCore.Utils.Comparator.AreValuesEqual(oldVal, val))
                {
                    val = null;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception while checking feature value for update '{featureName}' on display '{_serialNumber}': {ex.Message}");
                val = null;
                return false;
            }
        }

        public List<object> GetFeatures()
        {
            // The keys are boxed as object so callers using the generic device interfaces can pass
            // them back to GetFeatureDefinition or FeatureValueChanged.
            return _features.Keys.Cast<object>().ToList();
        }

        /// <summary>
        /// Unlike the private overload, this one looks up by enum key only and returns null for
        /// anything that is not a known FeatureName.
        /// </summary>
        public FeatureDefinition? GetFeatureDefinition(object feature)
        {
            if (feature is FeatureName featureName)
            {
                if (_features.TryGetValue(featureName, out FeatureDefinition? fd))
                {
                    return fd;
                }
            }
            return null;
        }

        /// <summary>
        /// Only strings made of digits and dots are accepted, e.g. "1.0.3" is stored, while
        /// "1.0.3a" or an empty string is rejected and the previous version is kept.
        /// </summary>
        public bool UpdateFirmwareVersion()
        {
            string firmwareVersion;

            try
            {
                if (!_displayControls.GetFirmwareVersion(_serialNumber, out firmwareVersion))
                {
                    Log.Error($"Failed to get firmware version for display with serial number {_serialNumber}.");
                    return false;
                }
            }
            catch
            {
                Log.Error($"Exception while fetching firmware version from display: {_serialNumber}");
                return false;
            }

            if (string.IsNullOrEmpty(firmwareVersion) || !Regex.IsMatch(firmwareVersion, @"^[0-9.]+$"))
            {
                Log.Error($"Invalid firmware version '{firmwareVersion}' for display with serial number {_serialNumber}.");
                return false;
            }

            Log.Information($"new firmware version {firmwareVersion} for {_serialNumber}");
            this._firmwareVersion = firmwareVersion;
            return true;
        }

        /// <summary>
        /// Notifications are ignored unless a CamerasList feature exists. A list update replaces
        /// the camera list and raises an event for the list setting, and a setting update is
        /// forwarded only when it concerns the currently selected camera.
        /// </summary>
        public void ProcessNotification(DeviceNotificationType notificationType, string deviceId, object? value)
        {
            if (_features.TryGetValue(FeatureName.CamerasList, out FeatureDefinition feature))
            {
                if (feature is CamerasList camerasListFeature)
                {
                    switch (notificationType)
                    {
                        case DeviceNotificationType.DeviceListUpdate:
                            Log.Information($"Received camera list update on display '{_serialNumber}'.");
                            camerasListFeature.UpdateList(value as List<string>);
                            FeatureUpdateEvent?.Invoke(_serialNumber, DisplaySettingBuilder.CreateSetting(feature));
                            break;
                        case DeviceNotificationType.DeviceSettingUpdate:
                            if (camerasListFeature.GetValue() as string == deviceId)
                            {
                                Log.Information($"Camera feature '{value}' updated on camera '{deviceId}'.");
                                FeatureUpdateEvent?.Invoke(_serialNumber, value as DisplaySetting);
                            }
                            break;
                        default:
                            Log.Warning($"Unsupported notification type: {notificationType}");
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A plain snapshot filled by CreateInfo; built directly, its strings are empty and its state
    /// is Offline.
    /// </summary>
    public class DisplayInfo
    {
        public string DeviceId { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string VendorId { get; set; } = string.Empty;
        public DisplayState State { get; set; } = DisplayState.Offline;

        public DisplayInfo() { }
    }
}
