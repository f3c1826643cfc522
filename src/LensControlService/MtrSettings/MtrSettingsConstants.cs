/*
 * Names shared by the settings code: setting names that key the manager's lookup tables and bus
 * messages, the registry value names and executable details the repository reads, and the PID
 * matched against attached devices.
 */
namespace LensControlService.MtrSettings;

public class MtrSettingsConstants
{
    public const string SettingCameraControl = "RoomControlPlugin";
    public const string SettingMIRIVOInstalledVersion = "MIRIVOInstalledVersion";
    public const string SettingMTRUserDisplayName = "MTRUserDisplayName";

    public const string SettingAudioServiceVersion = "AudioServiceVersion";
    public const string SettingAudioServiceEnabled = "AudioServiceEnabled";
    public const string SettingAudioServiceRunning = "AudioServiceRunning";
    public const string SettingAudioServiceConfigured = "AudioServiceConfigured";

    public const string SettingSnapshotEnabledControl = "SnapshotEnabled";

    public const string EnableMIRIVOPluginKey = "EnableRoomControlPlugin";
    public const string MIRIVOInstallLocationKey = "InstallLocation";
    public const string MIRIVOExecutableName = "IXVEVO.ConsoleControl.Plugin.exe";
    public const string MIRIVOInstallKeyDisplayName = "IXVEVO Console Control";

    public const string EnableAudioServiceKey = "EnableAudioService";

    /// <summary>
    /// Compared with exact, case-sensitive string equality against the PIDs in attach and detach
    /// events.
    /// </summary>
    public const string E70DevicePid = "92a1";

    public const string EnableSnapshotKey = "EnableSnapshot";
}
