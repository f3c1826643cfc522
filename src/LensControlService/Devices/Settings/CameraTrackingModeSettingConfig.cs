using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

partial class CameraTrackingModeSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    /// <summary>
    /// Last tracking value handled by OnSettingChangedAsync. It is null until the first change, and
    /// GetAsync never updates it.
    /// </summary>
    private string state;

    // Key is Camera ProductID, value is a list of supported tracking modes
    private readonly Dictionary<string, List<string>> supportedTrackingModesForCameras = new()
    {
        { RoomViewCamProductId, new List<string>() { TrackingOff, GroupFraming } }, // Valnenex RoomView Camera
        { ACommandCamProductId, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery, ConversationMode, PresenterFraming } }, // Valnenex A Command Camera
        { KemoCamProductId, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery, ConversationMode, PresenterFraming } }, // Dratavia EagleEye IV USB HD
        { EagleEyeIVMiniCamProductId, new List<string>() { TrackingOff } }, // Dratavia EagleEye IV Mini
        { EagleEyeIVMiniBarCamProductId, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery, ConversationMode } }, // Dratavia EagleEye IV MiniBar
        { EagleEyeIVMiniBarCamProductId2, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery, ConversationMode } }, // Valnenex E30 Minibar (Shared product id)
        { EagleEyeCamProductId, new List<string>() { TrackingOff, GroupFraming, PresenterFraming } }, // Valnenex USB HD Camera
        { EagleEyeCamProductId2, new List<string>() { TrackingOff, GroupFraming, PresenterFraming } }, // EagleEye Cam USB HD (KF5SJ)
        { EagleEyeCamProductId3, new List<string>() { TrackingOff, GroupFraming, PresenterFraming } }, // EagleEye Cam USB HD (KF5SJ) (Shared product id)
        { RonYourCamProductId, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery } }, // EagleEye Cam USB HD (RY)
        { LattCamProductId, new List<string>() { TrackingOff, GroupFraming, SpeakerFraming, Gallery } }, // EagleEye Cam USB HD (LattCam)
    };

    public CameraTrackingModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        string changedValue = changedSetting.Value?.ToString();
        // A repeated value returns the setting as received and leaves child visibility untouched.
        // Before the first change, a null value also matches the null state.
        if (changedValue == state)
        {
            return changedSetting;
        }

        // Stored before the visibility updates run, so the same value arriving again in the
        // meantime is short-circuited.
        state = changedValue;

        return await SetRelatedSettingsAsync(changedValue ?? string.Empty, changedSetting, device);
    }

    /// <summary>
    /// Update the state to set the state at initial state of the device
    /// </summary>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        Setting? trackingState = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);

        if (trackingState != null)
        {
            // Possible values are filled in first, so the returned setting carries both the
            // product's mode list and the visibility changes.
            Setting setting = SetPossibleTrackingMode(device, trackingState);
            return await SetRelatedSettingsAsync(setting.Value?.ToString() ?? string.Empty, setting, device);
        }

        // When the device reports no value, null is returned despite the non-nullable return type.
        return null!;
    }

    /// <summary>
    /// Update the list of settings to set the state at initial state of the device
    /// </summary>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        Setting tracking = existingSettings.FirstOrDefault(s => s.Name == SettingName);

        if (tracking != null)
        {
            // The setting is replaced with a new record rather than edited: the entry is removed
            // and the copy appended, so it ends up last in the list.
            existingSettings.Remove(tracking);
            Setting newSetting = SetPossibleTrackingMode(device, tracking);
            existingSettings.Add(newSetting);
        }
    }

    public static bool IsChildSettingVisible(string trackingModeValue)
    {
        // Any other value, including null, counts as visible.
        return trackingModeValue != "Gallery" && trackingModeValue != "People Framing" && trackingModeValue != "Off";
    }

    /// <summary>
    /// Sets possible tracking modes that the device supports
    /// </summary>
    /// <param name="device">thing to interact with</param>
    /// <param name="setting">the setting to set</param>
    /// <returns>setting with the populated pickable list</returns>
    private Setting SetPossibleTrackingMode(IAttachedDevice device, Setting setting)
    {
        // Products not in the table keep the metadata the device reported, unchanged.
        if (!supportedTrackingModesForCameras.TryGetValue(device.LensProductId, out List<string> possibleTracks))
        {
            return setting;
        }

        // Meta is rebuilt, so only Type is carried over from the original metadata. setting.Meta
        // must not be null here.
        return setting with
        {
            Meta = new BusListSettingsMetadata()
            {
                PossibleValues = possibleTracks,
                Type = setting.Meta.Type,
                DefaultValue = "Off"
            }
        };
    }

    /// <summary>
    /// Sets other child settings visibility based on the changed value for the tracking mode setting
    /// </summary>
    /// <param name="changedParentSettingValue">The value of the parent setting that is changed.</param>
    /// <param name="changedSetting">The setting that was changed.</param>
    /// <param name="device">The device.</param>
    /// <returns>Task containing the changed setting.</returns>
    private async Task<Setting> SetRelatedSettingsAsync(string changedParentSettingValue, Setting changedSetting, IAttachedDevice device)
    {
        List<string> autoTrackingChildSettings = [
            "Camera Movement",
            "Tracking Speed",
            "Frame Size",
            "Maximum Zoom"
        ];

        List<string> ptzSettings = [
            "Pan",
            "Tilt",
            "Zoom"
        ];

        // PTZ controls are shown only while tracking is "Off". This runs before the switch, so
        // unrecognized values hide them too.
        bool isPtzVisible = changedParentSettingValue == "Off";

        await ChangeChildSettingsVisibilityAsync(changedSetting, device, ptzSettings, x => isPtzVisible);

        switch (changedParentSettingValue)
        {
            case "Off":
                // Unlike the other cases, visibility here is not fixed. It depends on the Value of
                // the predicate's argument and is hidden when that value is "Off".
                return await ChangeChildSettingsVisibilityAsync(
                    changedSetting,
                    device,
                    autoTrackingChildSettings,
                    x => x.Value?.ToString() != "Off");

            case "Group Framing":
            case "Speaker Framing":
                return await ChangeChildSettingsVisibilityAsync(
                    changedSetting,
                    device,
                    autoTrackingChildSettings,
                    x => true);

            // Presenter shows speed and frame size but hides movement and maximum zoom. Only the
            // second call's result is returned.
            case "Presenter":
                await ChangeChildSettingsVisibilityAsync(
                    changedSetting,
                    device,
                    [
                        "Tracking Speed",
                        "Frame Size"
                    ],
                    x => true);
                return await ChangeChildSettingsVisibilityAsync(
                    changedSetting,
                    device,
                    [
                        "Camera Movement",
                        "Maximum Zoom"
                    ],
                    x => false);

            case "Conversation":
            case "Gallery":
            case "People Framing":
                return await ChangeChildSettingsVisibilityAsync(
                    changedSetting,
                    device,
                    autoTrackingChildSettings,
                    x => false);
        }

        // Values not listed leave the auto-tracking children as they were; only the PTZ controls
        // have been hidden.
        return changedSetting;
    }
}
