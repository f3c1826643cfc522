/*
 * Disables a setting while the device reports any status that a fixed table says blocks it, and
 * records those blocking statuses on the setting. An update intersects the setting's table entry
 * with the device's current statuses. A separate query takes the statuses that appeared or
 * vanished between two snapshots and returns the names of settings whose entry mentions any of
 * them, so callers need re-check only those settings.
 */
using System.Collections.Generic;

using System.Linq;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.Devices.Helpers
{
    internal class SettingDisabler
    {
        /// <summary>
        /// Two keys are built with string.Join and a space separator: "Transparency Mode" with
        /// "Advanced" gives "Transparency Mode Advanced". Lookups must match these keys exactly.
        /// </summary>
        private static readonly Dictionary<string, HashSet<SettingStatus>> settingNameToDisablingReasons = new()
        {
            ["Language Selection"] =
            [
                SettingStatus.PTZAFSentry,
                SettingStatus.TransferSentry,
                SettingStatus.NeckDownloadSentry,
                SettingStatus.LiveStreamVLCLocked,
                SettingStatus.VideoSettingsMCULocked,
                SettingStatus.ConferenceMode,
                SettingStatus.ShowAndShareLocked,
                SettingStatus.RemoteInUse,
                SettingStatus.WaitingForCampOn,
                SettingStatus.CampOn,
                SettingStatus.WarmingUp,
                SettingStatus.Privacy,
                SettingStatus.UserIsInCall
            ],
            ["Transparency Mode"] = [SettingStatus.DFUInProgress],
            [string.Join(' ', "Transparency Mode", "Advanced")] = [SettingStatus.DFUInProgress],
            [string.Join(' ', "Transparency Mode", "Bool")] = [SettingStatus.DFUInProgress],
            ["Multiband Expander"] = [SettingStatus.DFUInProgress]
        };
        public static void TryUpdateEnablementAndStatuses(List<Setting> settings, HashSet<SettingStatus> deviceStatuses)
        {
            foreach (var setting in settings)
            {
                TryUpdateEnablementAndStatuses(setting, deviceStatuses);
            }
        }
        public static void TryUpdateEnablementAndStatuses(Setting setting, HashSet<SettingStatus> deviceStatuses)
        {
            // A null setting, an empty name, or a name absent from the table leaves the setting
            // untouched.
            if (string.IsNullOrEmpty(setting?.Name) || !settingNameToDisablingReasons.TryGetValue(setting.Name, out var disablingReasons))
            {
                return;
            }
            var applicableDisablingReasons = disablingReasons.Intersect(deviceStatuses);
            if (applicableDisablingReasons.Any())
            {
                setting.Meta.Enabled = false;

                // Example: the table entry is {DFUInProgress}, the device reports {DFUInProgress,
                // Privacy} and the setting holds {Privacy}. Privacy is kept and DFUInProgress is
                // added. Any status from this entry that is no longer active is dropped.
                var settingStatusesUnaffectedByThisCheck = setting.Meta.Statuses.Except(disablingReasons);

                var settingsNewStatuses = settingStatusesUnaffectedByThisCheck.Union(applicableDisablingReasons);

                setting.Meta.Statuses = settingsNewStatuses;
            }
        }

        public static IEnumerable<string> GetSettingsAffectedByTheStatusChange(HashSet<SettingStatus> previousDeviceStatuses, HashSet<SettingStatus> newDeviceStatuses)
        {
            // Symmetric difference: previous {Privacy} and new {DFUInProgress} give both statuses,
            // which matches Language Selection and the four DFUInProgress entries.
            var affectedStatuses = previousDeviceStatuses.Except(newDeviceStatuses).Union(newDeviceStatuses.Except(previousDeviceStatuses));
            return settingNameToDisablingReasons.Where(x => x.Value.Intersect(affectedStatuses).Any()).Select(x => x.Key);
        }
    }
}
