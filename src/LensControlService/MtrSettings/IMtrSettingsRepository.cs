namespace LensControlService.MtrSettings
{
    /// <summary>
    /// Interface for Settings repositories.
    /// </summary>
    public interface IMtrSettingsRepository
    {
        /// <summary>
        /// Enable/Disable Lens Angle Control
        /// </summary>
        /// <returns>True if the data was successfully set and False if failed.</returns>
        bool SetCameraControlEnabled(bool enabled);

        /// <summary>
        /// Get Lens Angle Control Enabled/Disabled setting
        /// </summary>
        /// <returns>true is enabled, else false on failure.</returns>
        bool GetCameraControlEnabled();

        /// <summary>
        /// Return the Camera control installer path
        /// </summary>
        /// <returns>Installer path</returns>
        string GetCameraControlInstallPath();

        /// <summary>
        /// Return the Installed MIRIVO version string
        /// </summary>
        /// <returns>MIRIVO version</returns>
        string GetInstalledMIRIVOVersion();

        /// <summary>
        /// Return the Installed Audio service version string
        /// </summary>
        /// <returns>Audio service version version</returns>
        string GetInstalledAudioServiceVersion();

        /// <summary>
        /// Return the MTR User account Display Name
        /// </summary>
        /// <returns>Display name of the MTR user account</returns>
        string GetMTRUserDisplayName();

        /// <summary>
        /// Get Windows Audio Service Enabled/Disabled setting
        /// </summary>
        /// <returns>true is enabled, else false on failure.</returns>
        bool GetAudioServiceEnabled();

        /// <summary>
        /// Get Windows Audio Service Configured/Not configured setting
        /// </summary>
        /// <returns>true is Configured, else false on failure.</returns>
        bool GetAudioServiceConfigured();

        /// <summary>
        /// Enable/Disable Audio Service
        /// </summary>
        /// <param name="isEnabled">Enable/Disable flag value</param>
        /// <returns>True  if succes and false if failed.</returns>
        bool SetAudioServiceEnabled(bool isEnabled);

        /// <summary>
        /// Get Windows Audio Service Running/Stop setting
        /// </summary>
        /// <returns>true is  enabled, else false on failure.</returns>
        bool GetAudioServiceRunning();

        /// <summary>
        /// Start/Stop Audio Service
        /// </summary>
        /// <param name="isRunning">Running/Stopped flag value</param>
        /// <returns>True if success and false on failure</returns>
        bool SetAudioServiceRunning(bool isRunning);

        /// <summary>
        /// Get the Audio Service Status
        /// </summary>
        /// <returns>Retun Audio status</returns>
        AudioServiceSettingStatus GetAudioServiceStatus();

        /// <summary>
        /// Return consent for taking snapshot
        /// </summary>
        /// <returns>Consent value</returns>
        bool GetSnapshotEnabled();

        /// <summary>
        /// Give consent for taking snapshot
        /// </summary>
        /// <param name="consent">Consent setting</param>
        /// <returns>True if succes and false if failed.</returns>
        bool SetSnapshotEnabled(bool consent);
    }
}
