using LensControlService.Interfaces.Settings;

namespace LensControlService.Devices.Settings;

// The tracking modes a camera may offer, and the cameras whose list is narrowed to the modes they support.
// The cameras' Lens product IDs are not in the repository: each constant holds its own name, which matches no device,
// so every camera keeps the tracking modes it reports itself.
partial class CameraTrackingModeSettingConfig
{
    /// <summary>
    /// These alias the shared SettingsConstants values, so mode strings compared here are the ones
    /// other settings code uses; changing a value there changes it here.
    /// </summary>
    private const string TrackingOff = SettingsConstants.TrackingModeSettingValueOff;
    private const string GroupFraming = SettingsConstants.TrackingModeSettingValueGroupFraming;
    private const string SpeakerFraming = SettingsConstants.TrackingModeSettingValueSpeakerFraming;
    private const string Gallery = SettingsConstants.TrackingModeSettingValueGallery;
    private const string ConversationMode = SettingsConstants.TrackingModeSettingValueConversation;
    private const string PresenterFraming = SettingsConstants.TrackingModeSettingValuePresenter;

    /// <summary>
    /// nameof makes each value equal its own identifier, so RoomViewCamProductId holds
    /// "RoomViewCamProductId" and renaming a constant changes its value.
    /// </summary>
    private const string RoomViewCamProductId = nameof(RoomViewCamProductId);
    private const string ACommandCamProductId = nameof(ACommandCamProductId);
    private const string KemoCamProductId = nameof(KemoCamProductId);
    private const string EagleEyeIVMiniCamProductId = nameof(EagleEyeIVMiniCamProductId);
    private const string EagleEyeIVMiniBarCamProductId = nameof(EagleEyeIVMiniBarCamProductId);
    private const string EagleEyeIVMiniBarCamProductId2 = nameof(EagleEyeIVMiniBarCamProductId2);
    private const string EagleEyeCamProductId = nameof(EagleEyeCamProductId);
    private const string EagleEyeCamProductId2 = nameof(EagleEyeCamProductId2);
    private const string EagleEyeCamProductId3 = nameof(EagleEyeCamProductId3);
    private const string RonYourCamProductId = nameof(RonYourCamProductId);
    private const string LattCamProductId = nameof(LattCamProductId);
}
