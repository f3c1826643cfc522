/*
 * Tells the UI which other display features must be re-read after one feature changes.
 * HandleDependentFeatures first debounces bursts of requests for the same feature through a shared
 * pending list. It then expands the static dependency table transitively and sends one
 * notification for each dependent feature the display defines.
 */
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Defines
{
    public class FeatureDependencyDefines
    {
        private static readonly int _requestProcessingWaitTime = 500;
        /// <summary>
        /// Holds one entry per call that is still waiting, so the same feature can appear several
        /// times.
        /// </summary>
        private static readonly List<FeatureName> _pendingFeatureRequests = new List<FeatureName>();
        /// <summary>
        /// This table is walked transitively. HDR reaches AutoBrightness, DynamicContrast and
        /// BlackStretch, and through DynamicContrast also reaches Contrast.
        /// ResolutionAndRefreshRate lists itself, so it is re-notified along with its dependents.
        /// </summary>
        private static readonly Dictionary<FeatureName, List<FeatureName>> _dependentFeatures = new Dictionary<FeatureName, List<FeatureName>>
        {
            { FeatureName.Brightness, new List<FeatureName> { FeatureName.PowerConsumption, FeatureName.AutoBrightness } },
            { FeatureName.DynamicContrast, new List<FeatureName> { FeatureName.Contrast } },
            { FeatureName.ColorPreset, new List<FeatureName> { FeatureName.DynamicContrast, FeatureName.CustomRGB, FeatureName.BlackStretch } },
            { FeatureName.ResolutionAndRefreshRate, new List<FeatureName> { FeatureName.ResolutionAndRefreshRate } },
            { FeatureName.AutoBrightness, new List<FeatureName> { FeatureName.DynamicContrast } },
            { FeatureName.PowerMode, new List<FeatureName> { FeatureName.AutoSleep } },
            { FeatureName.HDR, new List<FeatureName> { FeatureName.AutoBrightness, FeatureName.DynamicContrast, FeatureName.BlackStretch } },
            { FeatureName.SchedulerEnable, new List<FeatureName> { FeatureName.PowerScheduler } },
            { FeatureName.AutoSwitchInputSource, new List<FeatureName> { FeatureName.PersistentUSBCInputState } }

        };

        /// <summary>
        /// Returns true when a newer call for the same feature started during this call's wait and
        /// is still waiting. For example, with a 500 ms wait, call A starts at 0 ms and call B at
        /// 200 ms. At 500 ms A removes its entry, finds B's and returns true. At 700 ms B finds
        /// none and returns false, so only the last call in a burst proceeds. The calling thread is
        /// blocked for the whole wait.
        /// </summary>
        public static bool WaitAndCheckPendingRequest(FeatureName feature, int waitTime)
        {
            lock (_pendingFeatureRequests)
            {
                _pendingFeatureRequests.Add(feature);
            }
            System.Threading.Thread.Sleep(waitTime);
            lock (_pendingFeatureRequests)
            {
                // Remove drops only one matching entry, so entries from other waiting calls
                // survive the removal.
                _pendingFeatureRequests.Remove(feature);
                return _pendingFeatureRequests.Contains(feature); // Check if theres a new request for this feature
            }
        }

        /// <summary>
        /// Builds the transitive closure into the collected set. Add returns false for a feature
        /// that is already present, which ends the recursion on cycles and self-references. For
        /// ColorPreset the set ends as DynamicContrast, Contrast, CustomRGB and BlackStretch. The
        /// starting feature is not added unless some chain leads back to it.
        /// </summary>
        public static void CollectDependentFeatures(Dictionary<FeatureName, List<FeatureName>> dependencyMap, FeatureName feature, HashSet<FeatureName> collected)
        {
            if (dependencyMap != null && dependencyMap.TryGetValue(feature, out var dependentFeatures))
            {
                if (dependentFeatures != null)
                {
                    foreach (var dependentFeature in dependentFeatures)
                    {
                        if (collected.Add(dependentFeature))
                        {
                            CollectDependentFeatures(dependencyMap, dependentFeature, collected); // Recursive call for nested dependencies
                        }
                    }
                }
            }
        }
        public static void HandleDependentFeatures(IFeatureDevice display, FeatureName feature, System.Action<string, DisplaySetting> updateNotification)
        {
            // Without a callback nothing waits, and the loop below only looks up definitions.
            if (updateNotification != null && FeatureDependencyDefines.WaitAndCheckPendingRequest(feature, _requestProcessingWaitTime))
            {
                return; // Skip processing if there is a pending request for this feature
            }

            var dependentFeatures = new HashSet<FeatureName>();
            FeatureDependencyDefines.CollectDependentFeatures(_dependentFeatures, feature, dependentFeatures);

            foreach (var dependentFeature in dependentFeatures)
            {
                var definition = display.GetFeatureDefinition(dependentFeature);
                // Dependents that the display does not define are skipped.
                if (definition != null && updateNotification != null)
                {
                    updateNotification(display.GetDeviceId(), DisplaySettingBuilder.CreateSetting(definition));
                }
            }
        }
    }
}
