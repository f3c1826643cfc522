using DisplayManagerCore.Utils;
using System;
using System.Collections.Generic;

namespace DisplayManagerCore.DisplayCamera
{
    /// <summary>
    /// Display Setting Types
    /// </summary>
    /// <remarks> These must match the types established in Settings.Designer
    /// This is used for serialization and deserialization across boundaries </remarks>
    public enum CameraFeatureName
    {
        ///<summary>CameraBrightness object</summary>
        CameraBrightness,
        ///<summary>CameraContrast object</summary>
        CameraContrast,
        ///<summary>CameraBackLightCompensation object</summary>
        CameraBackLightCompensation,
        ///<summary>CameraPan object</summary>
        CameraPan,
        ///<summary>CameraSaturation object</summary>
        CameraSaturation,
        ///<summary>CameraTilt object</summary>
        CameraTilt,
        ///<summary>CameraWhiteBalance object</summary>
        CameraWhiteBalance,
        ///<summary>CameraWhiteBalanceManual object</summary>
        CameraWhiteBalanceManual,
        ///<summary>CameraWhiteBalanceAuto object</summary>
        CameraWhiteBalanceAuto,
        ///<summary>CameraZoom object</summary>
        CameraZoom,
        ///<summary>CameraFaceAE object</summary>
        CameraFaceAE,
        ///<summary>CameraFOV object</summary>
        CameraFOV,
        ///<summary>AI_Background_Blur object</summary>
        CameraAIBGBlur,
        ///<summary>AI_Auto_Framing object</summary>
        CameraAIAutoFraming,
        ///<summary>AI_HDR object</summary>
        CameraAIHDR,
        ///<summary>AI_FaceAE object</summary>
        CameraAIFaceAE,
        ///<summary>Camera reset</summary>
        CameraReset,
        ///<summary>Unknown object</summary>
        Unknown,
    }

    /// <summary>
    /// Camera access is keyed by a camera device id string. The handler is also a publisher, so
    /// observers registered through Subscribe receive the notifications it publishes. It is
    /// disposable, so its owner must call Dispose when finished with it.
    /// </summary>
    public interface IDisplayCamerasHandler : IDevicePublisher, IDisposable
    {
        /// <summary>
        /// This returns nothing. The caller reads the cameras through GetCamerasList.
        /// </summary>
        void RefreshCamerasList();
        List<string> GetCamerasList();
        /// <summary>
        /// The value is typed as object, so the compiler does not check it against the setting. A
        /// false return is the only failure signal this signature offers.
        /// </summary>
        bool SetCameraSetting(string deviceId, string settingName, object settingValue);
        DisplaySetting GetCameraSetting(string deviceId, string settingName);
        List<DisplaySetting> GetCameraSettings(string deviceId);
        /// <summary>
        /// The two ids are separate parameters and are not interchangeable.
        /// </summary>
        void TriggerAllSettingsNotification(string sourceDeviceId, string cameraDeviceId);
    }
}
