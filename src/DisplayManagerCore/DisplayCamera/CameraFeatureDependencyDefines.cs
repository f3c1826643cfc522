using HP.ExternalDisplayControl.Display;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// This class defines the dependency relationships between camera features.
    /// It is used to trigger the re-reading of dependent features when a parent feature is toggled.
    /// </summary>
    public static class CameraFeatureDependencyDefines
    {
        // Handle dependecy of limits changes of greyed out features when a parent feature is toggled
        private static int _requestProcessingWaitTime = 500;
        private static List<CameraFeatureName> _pendingFeatureRequests = new List<CameraFeatureName>();
        /// <summary>
        /// Debounces bursts of calls. Each call registers itself, waits 500 ms, then removes one
        /// entry. True means a later call for the same feature is still waiting, so this call
        /// should skip its read. For example, with calls at 0 and 200 ms, the first wakes at 500,
        /// sees the second and skips; the second wakes at 700 and reads. The calling thread is
        /// blocked for the whole wait.
        /// </summary>
        private static bool WaitAndCheckPendingRequest(CameraFeatureName feature)
        {
            lock (_pendingFeatureRequests)
            {
                _pendingFeatureRequests.Add(feature);
            }
            Thread.Sleep(_requestProcessingWaitTime);
            lock (_pendingFeatureRequests)
            {
                _pendingFeatureRequests.Remove(feature);
                return _pendingFeatureRequests.Contains(feature);
            }
        }

        // This dictionary defines the dependency handlers for camera features.
        // The key is the feature that is being toggled, and the value is a list of features that are dependent on it.
        private static Dictionary<CameraFeatureName, List<CameraFeatureName>> _featureDependencyHandlers = new Dictionary<CameraFeatureName, List<CameraFeatureName>>
        {
            {
                CameraFeatureName.CameraWhiteBalance, new List<CameraFeatureName>{ 
                    CameraFeatureName.CameraWhiteBalance
                }
            }
        };

        /// <summary>
        /// Handles the dependencies of camera features when a parent feature is toggled.
        /// It adds to pending request and reads the dependent features and sends notifications to update their UI display state.
        /// </summary>
        public static void HandleCameraDependentFeatures(string cameraDeviceId, IFeatureDevice display, CameraFeatureName feature, 
            Action<string, DisplaySetting> updateNotification)
        {
            if (_featureDependencyHandlers.TryGetValue(feature, out var dependentFeatures))
            {
                // With no callback there is nothing to notify. The wait is skipped, and the
                // definitions are read but never sent.
                if (updateNotification != null)
                {
                    if (WaitAndCheckPendingRequest(feature))
                    {
                        return;
                    }
                }
                foreach (var dependentFeature in dependentFeatures)
                {
                    var setting = display.GetFeatureDefinition(dependentFeature);
                    if (setting != null && updateNotification != null)
                    {
                        updateNotification(cameraDeviceId, DisplaySettingBuilder.CreateSetting(setting));
                    }
                }
            }
        }
    }
}
