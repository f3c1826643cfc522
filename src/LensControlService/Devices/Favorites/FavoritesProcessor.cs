/*
 * Keeps per-device camera favorite profiles in one list that is read and written as a whole
 * through the object database, under a fixed name in the service's program-data directory. It can
 * also push a chosen profile's settings to an attached camera. Each public operation loads the
 * full list, finds the entry by device id, builds or mutates a record copy, puts it back at the
 * same index and saves the whole list again. Applying settings goes through tracking-mode handling
 * first, then auto-mode toggling around individual writes. Every device write funnels through
 * SetCameraSettingAsync, which logs device failures instead of rethrowing them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.DeviceLibraries;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices.Favorites
{
    /// <summary>
    /// Holds no favorites in memory between calls; the persisted list is the only shared state, so
    /// every method works on a freshly loaded copy.
    /// </summary>
    public class FavoritesProcessor : IFavoritesProcessor
    {
        private readonly IObjectDatabase database;
        /// <summary>
        /// Directory passed to every database read and save, so load and save always address the
        /// same stored list.
        /// </summary>
        private readonly string serviceProgramDataPath;
        /// <summary>
        /// Storage name for the single list holding every device's entry.
        /// </summary>
        private const string FileName = "Favorites";
        private readonly IDeviceOperations deviceOperations;
        private readonly ILogger<FavoritesProcessor> logger;

        public FavoritesProcessor(
            IObjectDatabase database,
            IOptions<ConstantsOptions> constantOptions,
            IDeviceOperations deviceOperations,
            ILogger<FavoritesProcessor> logger)
        {
            this.database = database;
            this.serviceProgramDataPath = constantOptions.Value.ServiceProgramDataPath;
            this.deviceOperations = deviceOperations;
            this.logger = logger;
        }

        /// <summary>
        /// A null read, for example when nothing has been stored yet, becomes an empty list, so
        /// callers can search and add without null checks.
        /// </summary>
        public async Task<List<FavoriteEntry>> LoadFavoritesAsync(CancellationToken cancellationToken)
        {
            return await database.ReadAsync<List<FavoriteEntry>>(
                FileName,
                cancellationToken,
                serviceProgramDataPath
            ) ?? new List<FavoriteEntry>();
        }

        /// <summary>
        /// Writes the complete list under the same name and directory that LoadFavoritesAsync
        /// reads, so any entry left out of favoritesList is gone after the save.
        /// </summary>
        public async Task SaveFavoritesAsync(List<FavoriteEntry> favoritesList, CancellationToken cancellationToken)
        {
            await database.SaveAsync(
                favoritesList,
                FileName,
                cancellationToken,
                serviceProgramDataPath
            );
        }

        /// <summary>
        /// An existing entry is returned as stored, without looking at defaultSettings; only a
        /// device with no entry gets a new one built and saved.
        /// </summary>
        public async Task<FavoriteEntry> GetOrCreateFavoriteAsync(string deviceId, List<Setting> defaultSettings, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry != null)
            {
                return favoriteEntry;
            }

            // Only settings whose names appear in FavoritesConstants.ControlSettings become part
            // of a profile; every other default is ignored.
            var controlSettings = defaultSettings
                .Where(x => FavoritesConstants.ControlSettings.Contains(x.Name)).ToList();

            // These per-setting defaults are what ResetFavoriteAsync later writes back. A missing
            // metadata default is stored as an empty string.
            var defaultSettingValues = controlSettings.Select(x => new SettingDefaultValue
            {
                SettingName = x.Name,
                DefaultValue = x.Meta.DefaultValue ?? string.Empty
            }).ToList();

            // Each built-in profile name gets its own Setting copies through `s with { }`, so
            // replacing a setting in one profile's list does not touch the others.
            var favoriteSettings = FavoritesConstants.PossibleValues.Select(favoriteName => new FavoriteSettings
            {
                FavoriteName = favoriteName,
                Settings = controlSettings.Select(s => s with { }).ToList()
            }).ToList();

            // "None" marks that no profile is active. PossibleValues is copied into a new list so
            // later adds and removes do not change the constant collection.
            favoriteEntry = new FavoriteEntry
            {
                DeviceId = deviceId,
                Value = "None",
                PossibleValues = new List<string>(FavoritesConstants.PossibleValues),
                DefaultSettings = defaultSettingValues,
                FavoriteSettings = favoriteSettings
            };

            favorites.Add(favoriteEntry);
            await SaveFavoritesAsync(favorites, cancellationToken);

            return favoriteEntry;
        }

        /// <summary>
        /// Saves the new active value first and only then applies the profile to the camera. Device
        /// write failures are logged inside SetCameraSettingAsync, so they leave the saved value in
        /// place.
        /// </summary>
        public async Task<FavoriteEntry> UpdateFavoriteAsync(string deviceId, string newValue, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices, bool forceApply = false)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry == null)
            {
                // Unknown device: nothing is saved and nothing is sent.
                return null;
            }

            // The record copy takes the new Value, but favoriteEntry keeps the previous Value, and
            // the steps below depend on that.
            var updatedFavoriteEntry = favoriteEntry with
            {
                Value = newValue
            };

            // The `with` copy is a new object, so it has to be put back into the list for the save
            // to include it.
            favorites[favorites.IndexOf(favoriteEntry)] = updatedFavoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            // Switching to "None" only records the choice; no device settings are sent.
            if (newValue == "None")
            {
                return updatedFavoriteEntry;
            }

            // favoriteEntry still holds the old Value, so these are the settings of the previously
            // active profile. The result is an empty list when that profile has no settings group.
            var newFavoriteSettings = favoriteEntry.FavoriteSettings
                .FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value)?.Settings ?? new List<Setting>();

            var favorite = favoriteEntry.FavoriteSettings
                .FirstOrDefault(fs => fs.FavoriteName == newValue);

            // The new value has already been saved at this point, but a name with no settings
            // group sends nothing to the device.
            if (favorite == null)
            {
                return null;
            }

            var favoriteSettings = favorite.Settings;

            // A forced apply, or leaving "None", sends every setting of the target profile.
            // Otherwise only the differences are sent. Example: old profile Frame Size=Tight and
            // Tracking Speed=Fast, target Frame Size=Wide and Tracking Speed=Fast, so only Frame
            // Size is sent.
            var updatingSettings = forceApply || favoriteEntry.Value == "None" 
                ? favoriteSettings
                : GetChangedSettings(newFavoriteSettings, favoriteSettings);

            var trackingModeSetting = updatingSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
            List<Setting> restSettings = updatingSettings;
            // When tracking mode is among the changes, the mode and the settings that depend on it
            // are sent by UpdateTrackingModeSettingsAsync. Only names in IndependentSettings then
            // go through the generic path below.
            if (trackingModeSetting != null)
            {
                await UpdateTrackingModeSettingsAsync(updatingSettings, attachedCameraDevices, deviceId, cancellationToken);
                restSettings = updatingSettings
                .Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name))
                .ToList();
            }

            // Auto mode is switched off first for auto-capable settings, so the manual values
            // written next are not overridden by the camera's automatic control.
            await SetAutoModeSettingsAsync(restSettings, false, attachedCameraDevices, deviceId, cancellationToken);

            foreach (var setting in restSettings)
            { 
                // Each value is written with AutoMode false; the stored AutoMode flag is applied
                // afterwards by the restore step.
                var updatedSetting = setting with{AutoMode = false};
                await SetCameraSettingAsync(updatedSetting, attachedCameraDevices, deviceId, cancellationToken);
            }

            // Resends each auto-capable setting exactly as stored, so its own AutoMode flag
            // decides the final state on the camera.
            await RestoreAutoModeSettingsAsync(restSettings, attachedCameraDevices, deviceId, cancellationToken);

            return updatedFavoriteEntry;
        }

        /// <summary>
        /// Creates a profile named newValue by copying the active profile's settings, then makes it
        /// active. Returns null for an unknown device, an empty name, or an active value with no
        /// settings group.
        /// </summary>
        public async Task<FavoriteEntry> CreateFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry == null || string.IsNullOrEmpty(newValue))
            {
                return null;
            }

            var currentSettings = favoriteEntry.FavoriteSettings.FirstOrDefault(x => x.FavoriteName == favoriteEntry.Value)?.Settings;
            if (currentSettings == null)
            {
                return null;
            }

            // If the name already exists, no copy is made and the call just switches the active
            // value to that existing profile.
            if (!favoriteEntry.PossibleValues.Contains(newValue))
            {
                favoriteEntry.PossibleValues.Add(newValue);
                var newSettings = currentSettings.Select(s => s with { }).ToList();
                favoriteEntry.FavoriteSettings.Add(new FavoriteSettings { FavoriteName = newValue, Settings = newSettings });
            }

            // The copy shares the PossibleValues and FavoriteSettings lists that were just mutated
            // in place, so they are stored with the new Value.
            var updatedFavoriteEntry = favoriteEntry with
            {
                Value = newValue,
                PossibleValues = favoriteEntry.PossibleValues,
                FavoriteSettings = favoriteEntry.FavoriteSettings
            };

            favorites[favorites.IndexOf(favoriteEntry)] = updatedFavoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            return updatedFavoriteEntry;
        }

        /// <summary>
        /// Renames the active profile in place. Example: PossibleValues [A, B, C] with B active and
        /// newValue D gives [A, D, C], the B settings group renamed D, and D active.
        /// </summary>
        public async Task<FavoriteEntry> EditFavoriteProfileAsync(string deviceId, string newValue, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry == null || string.IsNullOrEmpty(newValue))
            {
                return null;
            }

            var currentValueIndex = favoriteEntry.PossibleValues.IndexOf(favoriteEntry.Value);
            // When the active value is not a listed name, nothing is renamed. newValue is appended
            // if absent and becomes active, but no settings group is created for it.
            if (currentValueIndex != -1)
            {
                var favoriteSettingIndex = favoriteEntry.FavoriteSettings.FindIndex(x => x.FavoriteName == favoriteEntry.PossibleValues[currentValueIndex]);
                if (favoriteSettingIndex != -1)
                {
                    // FavoriteSettings items are records, so the rename builds a copy and writes
                    // it back at the same index.
                    var updatedFavoriteSetting = favoriteEntry.FavoriteSettings[favoriteSettingIndex] with { FavoriteName = newValue };
                    favoriteEntry.FavoriteSettings[favoriteSettingIndex] = updatedFavoriteSetting;
                }
                favoriteEntry.PossibleValues[currentValueIndex] = newValue;
            }
            else if (!favoriteEntry.PossibleValues.Contains(newValue))
            {
                favoriteEntry.PossibleValues.Add(newValue);
            }

            var updatedFavoriteEntry = favoriteEntry with
            {
                Value = newValue,
                PossibleValues = favoriteEntry.PossibleValues,
                FavoriteSettings = favoriteEntry.FavoriteSettings
            };

            favorites[favorites.IndexOf(favoriteEntry)] = updatedFavoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            return updatedFavoriteEntry;
        }

        /// <summary>
        /// Stores one setting value and its auto flag into the active profile only; nothing is sent
        /// to the device. An unknown device is a silent no-op.
        /// </summary>
        public async Task SaveFavoriteSettingAsync(string deviceId, string settingName, string settingValue, bool autoMode, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = SelectFavoriteEntryByDeviceId(deviceId, favorites);
            if (favoriteEntry == null)
            {
                return;
            }

            var currentFavoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);
            // If the active value has no settings group yet, one is created under that name and
            // added to the entry before the setting is written.
            if (currentFavoriteSettings == null)
            {
                currentFavoriteSettings = new FavoriteSettings
                {
                    FavoriteName = favoriteEntry.Value,
                    Settings = new List<Setting>()
                };
                favoriteEntry.FavoriteSettings.Add(currentFavoriteSettings);
            }

            var settingToUpdate = FindSettingByName(currentFavoriteSettings, settingName);
            if (settingToUpdate == null)
            {
                // An unknown setting name is appended as a new Setting built from the given name,
                // value and auto flag.
                var updatedSetting = UpdateSettingValue(new Setting
                {
                    Name = settingName,
                    Value = settingValue,
                    AutoMode = autoMode
                }, settingValue);
                currentFavoriteSettings.Settings.Add(updatedSetting);
            }
            else
            {
                // The typed field is updated to match the field the stored setting already uses,
                // and the auto flag is taken from the caller.
                var updatedSetting = UpdateSettingValue(settingToUpdate, settingValue);
                updatedSetting = updatedSetting with { AutoMode = autoMode };
                var settingIndex = currentFavoriteSettings.Settings.IndexOf(settingToUpdate);
                if (settingIndex != -1)
                {
                    currentFavoriteSettings.Settings[settingIndex] = updatedSetting;
                }
            }

            // The entry was mutated in place, so this assignment stores the same object; the save
            // is what persists the change.
            favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);
        }

        private FavoriteEntry SelectFavoriteEntryByDeviceId(string deviceId, List<FavoriteEntry> favorites)
        {
            return favorites.FirstOrDefault(f => f.DeviceId == deviceId);
        }

        private static FavoriteSettings GetCurrentFavoriteSettings(FavoriteEntry favoriteEntry)
        {
            return favoriteEntry.FavoriteSettings.FirstOrDefault(fs => fs.FavoriteName == favoriteEntry.Value);
        }

        private static Setting FindSettingByName(FavoriteSettings favoriteSettings, string settingName)
        {
            return favoriteSettings.Settings.FirstOrDefault(s => s.Name == settingName);
        }

        /// <summary>
        /// Picks the typed field to update by checking which one is already populated, in the order
        /// bool, int, enum, then string. The untyped Value is set too, because Value is what gets
        /// sent to the device.
        /// </summary>
        private static Setting UpdateSettingValue(Setting settingToUpdate, string settingValue)
        {
            if (settingToUpdate.ValueBool != null)
            {
                // A failed parse returns the setting unchanged rather than throwing. Example:
                // ValueBool true with input "yes" stays true.
                if (bool.TryParse(settingValue, out var boolValue))
                {
                    return settingToUpdate with { ValueBool = boolValue, Value = boolValue };
                }
            }
            else if (settingToUpdate.ValueInt != null)
            {
                // Example: ValueInt 5 with input "7" becomes ValueInt 7 and Value 7; input "abc"
                // leaves it at 5.
                if (int.TryParse(settingValue, out var intValue))
                {
                    return settingToUpdate with { ValueInt = intValue, Value = intValue };
                }
            }
            else if (!string.IsNullOrEmpty(settingToUpdate.ValueEnum))
            {
                return settingToUpdate with { ValueEnum = settingValue, Value = settingValue };
            }
            else if (!string.IsNullOrEmpty(settingToUpdate.ValueString))
            {
                return settingToUpdate with { ValueString = settingValue, Value = settingValue };
            }

            return settingToUpdate;
        }

        /// <summary>
        /// Deletes the active profile's name and settings group, then sets the active value to
        /// "None". List.Remove of a missing item, including a null when no group matches, leaves
        /// the list unchanged.
        /// </summary>
        public async Task<FavoriteEntry> RemoveFavoriteProfileAsync(string deviceId, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry == null)
            {
                return null;
            }

            favoriteEntry.PossibleValues.Remove(favoriteEntry.Value);
            favoriteEntry.FavoriteSettings.Remove(favoriteEntry.FavoriteSettings.Where(x => x.FavoriteName == favoriteEntry.Value).FirstOrDefault());

            var updatedFavoriteEntry = favoriteEntry with
            {
                Value = "None",
                PossibleValues = favoriteEntry.PossibleValues
            };

            favorites[favorites.IndexOf(favoriteEntry)] = updatedFavoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            return updatedFavoriteEntry;
        }

        /// <summary>
        /// Writes each stored default into the matching setting of the active profile, pushes those
        /// values to the camera, and then saves. Returns null for an unknown device or an active
        /// value with no settings group.
        /// </summary>
        public async Task<FavoriteEntry> ResetFavoriteAsync(string deviceId, CancellationToken cancellationToken, ConcurrentDictionary<string, string> attachedCameraDevices)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry == null)
            {
                return null;
            }

            var currentFavoriteSettings = GetCurrentFavoriteSettings(favoriteEntry);
            if (currentFavoriteSettings == null)
            {
                return null;
            }

            var resetSettings = new List<Setting>();
            foreach (var defaultSetting in favoriteEntry.DefaultSettings)
            {
                var currentSetting = currentFavoriteSettings.Settings.FirstOrDefault(s => s.Name == defaultSetting.SettingName);
                // Defaults whose setting is not in the active profile are skipped, and they are
                // not sent to the device.
                if (currentSetting != null)
                {
                    // Defaults go through UpdateSettingValue, so a default that fails to parse for
                    // the setting's typed field, such as an empty string for an int setting,
                    // leaves the current value in place.
                    var updatedSetting = UpdateSettingValue(currentSetting, defaultSetting.DefaultValue?.ToString() ?? string.Empty);
                    var settingIndex = currentFavoriteSettings.Settings.IndexOf(currentSetting);
                    currentFavoriteSettings.Settings[settingIndex] = updatedSetting;
                    resetSettings.Add(updatedSetting);
                }
            }

            var trackingModeSetting = resetSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
            if (trackingModeSetting != null)
            {
                await UpdateTrackingModeSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);

                var restSettings = resetSettings
                    .Where(s => FavoritesConstants.IndependentSettings.Contains(s.Name))
                    .ToList();

                // Unlike UpdateFavoriteAsync, this path ends by switching auto mode on for every
                // auto-capable setting, whatever the stored AutoMode flags say.
                await ProcessSettingsAsync(restSettings, attachedCameraDevices, deviceId, cancellationToken);
            }
            else
            {
                await ProcessSettingsAsync(resetSettings, attachedCameraDevices, deviceId, cancellationToken);
            }

            favorites[favorites.IndexOf(favoriteEntry)] = favoriteEntry;
            await SaveFavoritesAsync(favorites, cancellationToken);

            return favoriteEntry;
        }

        /// <summary>
        /// The tracking mode is sent before its dependent settings. Off, Conversation, People
        /// Framing, a missing mode or an unrecognised mode sends no dependents. Group or Speaker
        /// Framing sends Maximum Zoom, Tracking Speed, Frame Size and Camera Movement. Presenter
        /// sends Tracking Speed and Frame Size.
        /// </summary>
        private async Task UpdateTrackingModeSettingsAsync(
            List<Setting> favoriteSettings,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            if (favoriteSettings == null || !favoriteSettings.Any())
            {
                return;
            }

            var trackingModeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Tracking Mode");
            var maximumZoomSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Maximum Zoom");
            var trackingSpeedSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Tracking Speed");
            var frameSizeSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Frame Size");
            var cameraMovementSetting = favoriteSettings.FirstOrDefault(s => s.Name == "Camera Movement");

            await SendTrackingModeSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);

            if (ShouldSkipDependentSettings(trackingModeSetting))
            {
                return;
            }

            if (IsGroupOrSpeakerFraming(trackingModeSetting))
            {
                await HandleGroupOrSpeakerFramingAsync(maximumZoomSetting, trackingSpeedSetting, frameSizeSetting, cameraMovementSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
            else if (IsPresenter(trackingModeSetting))
            {
                await HandlePresenterFramingAsync(trackingSpeedSetting, frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }

        private async Task SendTrackingModeSettingAsync(
            Setting trackingModeSetting,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            if (trackingModeSetting != null)
            {
                await SetCameraSettingAsync(trackingModeSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }

        /// <summary>
        /// Value is compared through ToString, so a stored string or any object with the same text
        /// matches.
        /// </summary>
        private bool ShouldSkipDependentSettings(Setting trackingModeSetting)
        {
            return trackingModeSetting == null
                || trackingModeSetting.Value == null 
                || trackingModeSetting.Value.ToString() == "Off" 
                || trackingModeSetting.Value.ToString() == "Conversation"
                || trackingModeSetting.Value.ToString() == "People Framing";
        }

        private bool IsGroupOrSpeakerFraming(Setting trackingModeSetting)
        {
            return trackingModeSetting?.Value?.ToString() == "Group Framing" 
                || trackingModeSetting?.Value?.ToString() == "Speaker Framing";
        }

        private bool IsPresenter(Setting trackingModeSetting)
        {
            return trackingModeSetting?.Value?.ToString() == "Presenter";
        }

        /// <summary>
        /// Each dependent setting is sent only when it is present in the list being applied, in the
        /// fixed order zoom, speed, frame size, movement.
        /// </summary>
        private async Task HandleGroupOrSpeakerFramingAsync(
            Setting maximumZoomSetting,
            Setting trackingSpeedSetting,
            Setting frameSizeSetting,
            Setting cameraMovementSetting,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            if (maximumZoomSetting != null)
            {
                await SetCameraSettingAsync(maximumZoomSetting, attachedCameraDevices, deviceId, cancellationToken);
            }

            if (trackingSpeedSetting != null)
            {
                await SetCameraSettingAsync(trackingSpeedSetting, attachedCameraDevices, deviceId, cancellationToken);
            }

            if (frameSizeSetting != null)
            {
                await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
            }

            if (cameraMovementSetting != null)
            {
                await SetCameraSettingAsync(cameraMovementSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }

        private async Task HandlePresenterFramingAsync(
            Setting trackingSpeedSetting,
            Setting frameSizeSetting,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            if (trackingSpeedSetting != null)
            {
                await SetCameraSettingAsync(trackingSpeedSetting, attachedCameraDevices, deviceId, cancellationToken);
            }

            if (frameSizeSetting != null)
            {
                await SetCameraSettingAsync(frameSizeSetting, attachedCameraDevices, deviceId, cancellationToken);
            }
        }

        /// <summary>
        /// Only settings whose metadata is BusListSettingsMetadata with IsAutoSupported are
        /// touched; all other settings are skipped without a device call.
        /// </summary>
        private async Task SetAutoModeSettingsAsync(
            List<Setting> settings,
            bool enableAutoMode,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            foreach (var setting in settings)
            {
                if (setting.Meta is BusListSettingsMetadata meta && meta.IsAutoSupported)
                {
                    var updatedSetting = setting with { AutoMode = enableAutoMode };
                    await SetCameraSettingAsync(updatedSetting, attachedCameraDevices, deviceId, cancellationToken);
                }
            }
        }

        private async Task RestoreAutoModeSettingsAsync(
            List<Setting> settings,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            foreach (var setting in settings)
            {
                if (setting.Meta is BusListSettingsMetadata meta && meta.IsAutoSupported)
                {
                    await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Sends one setting to the camera at the path mapped to deviceId. The setting's AutoMode,
        /// Value and ValueCompound are passed as they are.
        /// </summary>
        private async Task SetCameraSettingAsync(
            Setting setting,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            if (setting == null)
            {
                return;
            }

            var requestData = new DeviceSettingRequestData
            {
                DeviceType = DeviceType.Camera,
                SettingName = setting.Name,
                AutoMode = setting.AutoMode,
                SettingValue = setting.Value,
                SettingValueCompound = setting.ValueCompound,
                Path = attachedCameraDevices[deviceId]
            };

            try
            {
                await deviceOperations.SetSettingAsync(requestData, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set camera setting {SettingName} for device {DeviceId}", setting.Name, deviceId);
            }
        }

        /// <summary>
        /// Returns, in newSettings order, each setting that has no same-named match in
        /// currentSettings or is not Equal to that match. Settings that exist only in
        /// currentSettings are ignored.
        /// </summary>
        private static List<Setting> GetChangedSettings(
            List<Setting> currentSettings,
            List<Setting> newSettings)
        {
            var changedSettings = new List<Setting>();

            foreach (var newSetting in newSettings)
            {
                var currentSetting = currentSettings.FirstOrDefault(s => s.Name == newSetting.Name);
                if (currentSetting == null || !currentSetting.Equals(newSetting))
                {
                    changedSettings.Add(newSetting);
                }
            }

            return changedSettings;
        }

        /// <summary>
        /// Disable auto, write every value with its own AutoMode flag, then enable auto on
        /// auto-capable settings. This order lets the manual values land before automatic control
        /// resumes.
        /// </summary>
        private async Task ProcessSettingsAsync(
            List<Setting> settings,
            ConcurrentDictionary<string, string> attachedCameraDevices,
            string deviceId,
            CancellationToken cancellationToken)
        {
            await SetAutoModeSettingsAsync(settings, false, attachedCameraDevices, deviceId, cancellationToken);

            foreach (var setting in settings)
            {
                await SetCameraSettingAsync(setting, attachedCameraDevices, deviceId, cancellationToken);
            }

            await SetAutoModeSettingsAsync(settings, true, attachedCameraDevices, deviceId, cancellationToken);
        }

        /// <summary>
        /// Removes the device's entry and saves. When no entry exists, nothing is saved and nothing
        /// is logged.
        /// </summary>
        public async Task DeleteFavoriteAsync(string deviceId, CancellationToken cancellationToken)
        {
            var favorites = await LoadFavoritesAsync(cancellationToken);

            var favoriteEntry = favorites.FirstOrDefault(f => f.DeviceId == deviceId);
            if (favoriteEntry != null)
            {
                favorites.Remove(favoriteEntry);
                await SaveFavoritesAsync(favorites, cancellationToken);
                logger.LogInformation("Deleted favorites for device {DeviceId}", deviceId);
            }
        }
    }
}
