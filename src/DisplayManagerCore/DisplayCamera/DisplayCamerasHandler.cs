/*
 * Keeps the list of cameras in step with the devices reported by the camera handler, and routes
 * reads, writes and change events between callers and those cameras. RefreshCamerasList matches
 * cameras by device path: it disposes cameras that have gone, adds new ones, and publishes the new
 * ID list only when something changed. Callers address cameras by device ID, which is built from
 * the name, VID and PID. Several cameras can therefore share one ID, so a write goes to each of
 * them and a read uses the first. The displayCameras and cameraObservers lists each serve as their
 * own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Interfaces;
using Serilog;

namespace DisplayManagerCore.DisplayCamera
{
    public class DisplayCamerasHandler : IDisplayCamerasHandler, DisplayManagerCore.Utils.IDevicePublisher, IDisposable
    {
        /// <summary>
        /// Passed to every DisplayCamera built here. It is cast to DisplayControls to reach
        /// CameraHandler.
        /// </summary>
        private IDisplayControls _displayControls;
        /// <summary>
        /// Guarded by locking the list itself. Monitor locks are reentrant, so the nested locks
        /// taken by AddCamera and GetCameraUsingDeviceId do not deadlock when called under this
        /// lock.
        /// </summary>
        private List<DisplayCamera> displayCameras;
        /// <summary>
        /// Observers that receive list and setting notifications. Subscribe keeps entries unique.
        /// </summary>
        private List<DisplayManagerCore.Utils.IDeviceObserver> cameraObservers = new List<DisplayManagerCore.Utils.IDeviceObserver>();

        /// <summary>
        /// Creates the handler and loads the cameras currently present.
        /// </summary>
        /// <param name="displayControls"></param>
        public DisplayCamerasHandler(IDisplayControls displayControls)
        {
            _displayControls = displayControls ?? throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");
            displayCameras = new List<DisplayCamera>();
            // Runs before anyone can subscribe, so the DeviceListUpdate published during this
            // first refresh reaches no observer.
            RefreshCamerasList();
            Log.Information("DisplayCamerasHandler initialized with {CameraCount} cameras.", displayCameras.Count);
        }

        public void Dispose()
        {
            Log.Information("Disposing DisplayCamerasHandler and all cameras.");
            // Dispose on each camera also removes that camera from OSD sync.
            lock (displayCameras)
            {
                foreach (var camera in displayCameras)
                {
                    camera.Dispose();
                }
                displayCameras.Clear();
            }
            // After this, RefreshCamerasList and AddCamera can no longer reach the camera handler.
            _displayControls = null;
        }

        /// <summary>
        /// Refreshes the camera list by checking Media Foundation devices for new cameras.
        /// </summary>
        public void RefreshCamerasList()
        {
            // Set by either the removal loop or the addition loop. It decides whether subscribers
            // hear about the new list.
            bool hasUpdated = false;
            // The whole compare-and-update runs under this lock, so GetCamerasList never sees a
            // list that is only partly updated.
            lock (displayCameras)
            {
                // Check for new cameras using MFDevice
                var newCameraDevices = (_displayControls as DisplayControls)
                    .CameraHandler.GetAllCameraDevices();

                // Remove cameras that are no longer present
                var camerasToRemove = displayCameras
                    .Where(c => !newCameraDevices.Any(nd => nd.DevicePath == c._devicePath))
                    .ToList();

                // Each camera leaves the list before it is disposed. DisplayCamera.Dispose clears
                // its device path, and a disposed camera left in the list could not be matched
                // again.
                foreach (var camera in camerasToRemove)
                {
                    Log.Information($"Removing camera {camera._deviceId} as it is no longer present.");
                    displayCameras.Remove(camera);
                    camera.Dispose();
                    hasUpdated = true;
                }

                // Add new cameras
                newCameraDevices.ForEach(newCameraDevice =>
                {
                    // Only unknown paths are added, so cameras that are already present keep their
                    // state across refreshes.
                    if (GetCameraUsingDevicePath(newCameraDevice.DevicePath) == null)
                    {
                        Log.Information($"Adding new camera: {newCameraDevice.Name} with devicePath: {newCameraDevice.DevicePath}");
                        // If the DisplayCamera constructor throws, for example when no VID or PID
                        // can be taken from the path, the exception leaves this refresh while the
                        // lock is released.
                        AddCamera(newCameraDevice.Name, newCameraDevice.DevicePath);
                        hasUpdated = true;
                    }
                });

                // For example, if one camera is unplugged and none is added, hasUpdated is true
                // and the remaining IDs are published. If nothing changed, no notification is
                // sent.
                if (hasUpdated)
                {
                    var deviceIds = displayCameras.Select(c => c._deviceId).ToList();
                    Log.Information("Camera list has updated, notifying subscribers.");
                    // Device list events use an empty device ID. The payload is the full list of
                    // device IDs.
                    PublishNotification(DisplayManagerCore.Utils.DeviceNotificationType.DeviceListUpdate, string.Empty, deviceIds);
                }
                else
                {
                    Log.Information("No changes in camera list.");
                }
            }
        }

        /// <summary>
        /// Retrieves the list of camera IDs available on the system.
        /// </summary>
        /// <returns></returns>
        public List<string> GetCamerasList()
        {
            lock (displayCameras)
            {
                return displayCameras.Select(c => c._deviceId).ToList();
            }
        }

        /// <summary>
        /// Adds a new camera to the system.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="devicePath"></param>
        private void AddCamera(string name, string devicePath)
        {
            // A camera without a path is never added, because lookups and removal both rely on it.
            if (string.IsNullOrEmpty(devicePath))
            {
                return;
            }
            Log.Information("Adding camera with deviceId: " + devicePath);

            // Validate input
            if (GetCameraUsingDevicePath(devicePath) != null)
            {
                Log.Information("Camera with deviceId " + devicePath + " already exists.");
                return;
            }
            // Lock the critical section to prevent concurrent modification
            lock (displayCameras)
            {
                // Every value of CameraFeatureName is offered, and the factory drops those it does
                // not map. PublishSettingUpdateNotification becomes the callback the camera uses
                // to report setting changes.
                var camera = new DisplayCamera(_displayControls, name, devicePath, Enum.GetValues(typeof(CameraFeatureName)), PublishSettingUpdateNotification);
                displayCameras.Add(camera);
            }
        }

        /// <summary>
        /// Gets a specific camera based on the devicePath.
        /// </summary>
        /// <param name="devicePath"></param>
        /// <returns></returns>
        private DisplayCamera GetCameraUsingDevicePath(string devicePath)
        {
            // An empty path matches no camera, so the caller treats it as new. AddCamera then
            // rejects it.
            if (string.IsNullOrEmpty(devicePath))
            {
                return null;
            }
            foreach (var camera in displayCameras)
            {
                if (camera._devicePath == devicePath)
                {
                    return camera;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a specific camera based on the deviceId.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        /// Note: This method returns a list of cameras because the same device can be connected via multiple paths.
        private List<DisplayCamera> GetCameraUsingDeviceId(string deviceId)
        {
            // Returns null for an empty ID and an empty list when nothing matches. Callers check
            // both cases.
            if (string.IsNullOrEmpty(deviceId))
            {
                return null;
            }
            lock (displayCameras)
            {
                // Returns a copy of the matching cameras, so the caller can loop over it without
                // holding the lock.
                return displayCameras.Where(c => c._deviceId == deviceId).ToList();
            }
        }

        /// <summary>
        /// Sets the value of a specific camera attribute.
        /// </summary>
        public bool SetCameraSetting(string deviceId, string settingName, object settingValue)
        {
            var cameras = GetCameraUsingDeviceId(deviceId);
            if (cameras == null || cameras.Count == 0)
            {
                Log.Warning("No camera found with deviceId " + deviceId);
                return false;
            }
            // Set the camera setting
            bool allSettingsSet = true;
            foreach (var camera in cameras)
            {
                // The non-short-circuit &= still tries every camera. For example, if two cameras
                // share an ID and the first succeeds but the second fails, the result goes true
                // then false. The call returns false, but the first camera keeps its new value.
                allSettingsSet &= camera.SetFeatureValue(settingName, settingValue);
            }

            return allSettingsSet;
        }

        /// <summary>
        /// Gets the value of a specific camera attribute.
        /// </summary>
        public DisplaySetting GetCameraSetting(string deviceId, string settingName)
        {
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(settingName))
            {
                Log.Warning("Device ID or setting name is null or empty.");
                return null;
            }
            var cameras = GetCameraUsingDeviceId(deviceId);
            if (cameras == null || cameras.Count == 0)
            {
                Log.Warning("No camera found with deviceId " + deviceId);
                return null;
            }
            // Cameras that share an ID are read through the first match only.
            return cameras.First().GetSetting(settingName);
        }
        /// <summary>
        /// Gets the list of settings for a specific camera.
        /// </summary>
        /// <param name="deviceId"></param>
        public List<DisplaySetting> GetCameraSettings(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                Log.Warning("Device ID is null or empty.");
                return null;
            }
            var cameras = GetCameraUsingDeviceId(deviceId);
            if (cameras == null || cameras.Count == 0)
            {
                Log.Warning("No camera found with deviceId " + deviceId);
                return null;
            }
            return cameras.First().GetSettings();
        }

        /// <summary>
        /// Triggers a notification for all settings of a specific camera.
        /// This method is used to refresh the UI with the current settings of a specific camera.
        /// </summary>
        /// <param name="sourceDeviceId"></param>
        /// <param name="cameraDeviceId"></param>
        public void TriggerAllSettingsNotification(string sourceDeviceId, string cameraDeviceId)
        {
            Log.Information("Triggering notification for all camera features.");

            // sourceDeviceId is only checked for emptiness. Notifications carry cameraDeviceId.
            if (string.IsNullOrEmpty(sourceDeviceId) || string.IsNullOrEmpty(cameraDeviceId))
            {
                Log.Warning("Source device ID or camera device ID is null or empty.");
                return;
            }
            lock (displayCameras)
            {
                // This call takes the displayCameras lock again, which is allowed because the lock
                // is reentrant.
                var cameras = GetCameraUsingDeviceId(cameraDeviceId);
                if (cameras == null || cameras.Count == 0)
                {
                    Log.Warning("No camera found with deviceId " + cameraDeviceId);
                    return;
                }
                List<DisplaySetting> settings = cameras.First().GetSettings();
                foreach (var setting in settings)
                {
                    // Each setting goes out as its own DeviceSettingUpdate, in the order
                    // GetSettings returns them.
                    PublishNotification(DisplayManagerCore.Utils.DeviceNotificationType.DeviceSettingUpdate, cameraDeviceId, setting);
                }
            }
        }

        public void Subscribe(DisplayManagerCore.Utils.IDeviceObserver subscriber)
        {
            lock (cameraObservers)
            {
                if (!cameraObservers.Contains(subscriber))
                {
                    cameraObservers.Add(subscriber);
                }
            }
        }

        public void Unsubscribe(DisplayManagerCore.Utils.IDeviceObserver subscriber)
        {
            lock (cameraObservers)
            {
                if (cameraObservers.Contains(subscriber))
                {
                    cameraObservers.Remove(subscriber);
                }
            }
        }
        /// <summary>
        /// Observers are called one at a time while cameraObservers is locked. Subscribe and
        /// Unsubscribe calls from other threads wait until every observer has returned.
        /// </summary>
        public void PublishNotification(DisplayManagerCore.Utils.DeviceNotificationType notificationType, string deviceId, object value)
        {
            lock (cameraObservers)
            {
                foreach (var observer in cameraObservers)
                {
                    observer.ProcessNotification(notificationType,  deviceId, value);
                }
            }
        }

        /// <summary>
        /// Cameras call this as their update callback, including from the background task in
        /// DisplayCamera.SetFeatureValue. It can therefore run on a thread other than the caller's.
        /// </summary>
        public void PublishSettingUpdateNotification(string deviceId, DisplaySetting setting)
        {
            Log.Information($"Publishing setting update notification for deviceId: {deviceId}, setting: {setting.Name}");
            PublishNotification(DisplayManagerCore.Utils.DeviceNotificationType.DeviceSettingUpdate, deviceId, setting);

        }
    }
}
