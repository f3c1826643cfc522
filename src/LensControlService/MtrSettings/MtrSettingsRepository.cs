/*
 * Reads and writes the MTR settings kept in the local machine registry, in files and in process
 * memory. Boolean settings are DWORD values under HKLM keys, read through GetRegistryValue, which
 * turns missing keys, missing values and errors into null; writes go only to keys that already
 * exist. Installed versions come from the plugin's install location or the audio service's
 * uninstall key. The audio status combines the client context captured at construction with that
 * key's presence. The running flag lives in memory, and the display name comes from a JSON account
 * file under the default MTR profile.
 */
using System.Diagnostics;
using System.Security;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LensControlService.MtrSettings;

using System;
using System.IO;
using System.Text.Json;

public partial class MtrSettingsRepository(
    ILogger<MtrSettingsRepository> logger,
    IWindowsRegistryTool registry,
    IFileSystem fileSystem,
    IClientContextProvider clientContextProvider) : IMtrSettingsRepository
{
    /// <summary>
    /// Profile folder name under Users that GetMTRUserDisplayName searches.
    /// </summary>
    private const string DefaultMTRUser = "Skype";
    internal readonly string ConsoleControlPluginPath =
        Path.Combine("SOFTWARE", "Policies", "IXVEVO", "IXVEVO Console Control Plugin");

    /// <summary>
    /// Relative to HKLM; the audio service counts as installed purely because this uninstall key
    /// opens.
    /// </summary>
    internal readonly string AudioServicePath =
        Path.Combine("SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall",
            "{F8DF48B2-5773-4E25-BE83-2B13CB5FE6B2}");

    /// <summary>
    /// Holds EnableAudioService, whose mere presence marks the audio service as configured.
    /// </summary>
    internal readonly string LensControlServiceKeyPath = Path.Combine("SOFTWARE", "IXVEVO Inc.", "Valnenex Lens Control Service");

    internal readonly string StudioRoomKeyPath = Path.Combine("SOFTWARE", "IXVEVO Inc.", "Valnenex Lens Room");

    /// <summary>
    /// Root of the drive holding the System folder, e.g. C:\, with C:\ as the fallback when no root
    /// is returned.
    /// </summary>
    private readonly string systemDriveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? @"C:\";

    private readonly string mtrAppAccountPath = Path.Combine("AppData", "Local", "Packages", TeamsAppName, "LocalCache",
        "Local", "Microsoft", "OneAuth", "accounts");
    
    private const string TeamsAppName = @"MSTeamsRooms_8wekyb3d8bbwe";

    /// <summary>
    /// Evaluated once at construction, so GetAudioServiceStatus never sees a later change of
    /// context.
    /// </summary>
    private readonly bool isMtrRoom = clientContextProvider.Context == Context.Mtr;

    /// <summary>
    /// Memory only: false after every process start, then set from watcher callbacks through
    /// SetAudioServiceRunning.
    /// </summary>
    private bool audioServiceRunning = false;

    public string GetInstalledMIRIVOVersion()
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (regKey != null)
            {
                // A missing executable makes GetVersionInfo throw FileNotFoundException, which the
                // catch turns into null; FileVersion itself may also be null.
                if (regKey.GetValue(MtrSettingsConstants.MIRIVOInstallLocationKey) is string installDir)
                {
                    return FileVersionInfo
                        .GetVersionInfo((Path.Combine(installDir, MtrSettingsConstants.MIRIVOExecutableName)))
                        .FileVersion;
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error GetInstalledMIRIVOVersion()");
        }

        return null;
    }

    public string GetInstalledAudioServiceVersion()
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, AudioServicePath);
            if (regKey != null)
            {
                // Any non-null value is accepted and converted to text with ToString.
                if (registry.GetValue(regKey, "DisplayVersion") is object displayVersion)
                {
                    return displayVersion.ToString();
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to determine installed audio service version");
        }

        return null;
    }

    private bool IsInstalledAudioService()
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, AudioServicePath);
            // Only the key's existence is checked; none of its values are read.
            return regKey != null;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Unable to determine installed audio service version");
        }

        return false;
    }

    private object? GetRegistryValue(string keyPath, string valueName)
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, keyPath);
            // Missing key, missing value and exception all give null, so callers cannot tell them
            // apart.
            return regKey?.GetValue(valueName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error getting registry value {valueName}", valueName);
        }

        return null;
    }

    private bool GetRegistryDwordEnabled(string keyPath, string valueName)
    {
        // Only a boxed int equal to 1 counts as enabled; 0, 2, a string "1" or a missing value all
        // give false.
        return GetRegistryValue(keyPath, valueName) is int value && value == 1;
    }

    private bool GetRegistryDwordExists(string keyPath, string valueName)
    {
        var value = GetRegistryValue(keyPath, valueName);
        // Any int, 0 included, counts as present, which is what separates an explicit disable from
        // no setting at all.
        return value is int _;
    }

    private bool SetRegistryDwordEnabled(string keyPath, string valueName, bool enabled)
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, keyPath);
            // A missing key is not created; the method then returns false, which the update
            // handler reports as not changed.
            if (regKey != null)
            {
                var value = enabled ? 1 : 0;
                regKey.SetValue(valueName, value, RegistryValueKind.DWord);
                return true;
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error setting camera control");
            // Rethrown so the update handler's catch can publish the exception message.
            throw;
        }

        return false;
    }

    public bool SetCameraControlEnabled(bool enabled)
    {
        return SetRegistryDwordEnabled(ConsoleControlPluginPath, MtrSettingsConstants.EnableMIRIVOPluginKey, enabled);
    }

    public bool SetAudioServiceEnabled(bool enabled)
    {
        return SetRegistryDwordEnabled(LensControlServiceKeyPath, MtrSettingsConstants.EnableAudioServiceKey, enabled);
    }

    public bool SetSnapshotEnabled(bool consent)
    {
        // Holds whether the write happened, not the previous value.
        var oldControl = SetRegistryDwordEnabled(StudioRoomKeyPath, MtrSettingsConstants.EnableSnapshotKey, consent);
        return oldControl;
    }

    public bool GetCameraControlEnabled()
    {
        return GetRegistryDwordEnabled(ConsoleControlPluginPath, MtrSettingsConstants.EnableMIRIVOPluginKey);
    }

    public bool GetAudioServiceEnabled()
    {
        return GetRegistryDwordEnabled(LensControlServiceKeyPath, MtrSettingsConstants.EnableAudioServiceKey);
    }

    public bool GetSnapshotEnabled()
    {
        return GetRegistryDwordEnabled(StudioRoomKeyPath, MtrSettingsConstants.EnableSnapshotKey);
    }

    public bool GetAudioServiceConfigured()
    {
        return GetRegistryDwordExists(LensControlServiceKeyPath, MtrSettingsConstants.EnableAudioServiceKey);
    }

    public string? GetCameraControlInstallPath()
    {
        try
        {
            using IRegistryKey? regKey = registry.OpenSubKey(Registry.LocalMachine, ConsoleControlPluginPath);
            if (regKey != null)
            {
                // Null unless the install directory is non-empty and the executable exists inside
                // it.
                if (regKey.GetValue(MtrSettingsConstants.MIRIVOInstallLocationKey) is string installDir
                    && !string.IsNullOrEmpty(installDir))
                {
                    var appPath = Path.Combine(installDir, MtrSettingsConstants.MIRIVOExecutableName);
                    if (fileSystem.FileExists(appPath))
                    {
                        return appPath;
                    }
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error retrieving camera control app install path.");
        }

        return null;
    }

    public bool GetAudioServiceRunning()
    {
        return audioServiceRunning;
    }

    public bool SetAudioServiceRunning(bool isRunning)
    {
        // Nothing is persisted; the call always reports success.
        audioServiceRunning = isRunning;
        return true;
    }
    
    public AudioServiceSettingStatus GetAudioServiceStatus()
    {
        // The context check runs first, so a non-MTR machine with the service installed still
        // reports NotMicrosoftTeamsRoom.
        if (!isMtrRoom)
        {
            return AudioServiceSettingStatus.AudioServiceNotMicrosoftTeamsRoom;
        }

        if (!IsInstalledAudioService())
        {
            return AudioServiceSettingStatus.AudioServiceNotInstalled;
        }

        return AudioServiceSettingStatus.AudioServiceReady;
    }

    private string ParseMTRUserDisplayName(string userAcctFile)
    {
        try
        {
            // A blank path, missing file, parse error or null DisplayName all yield an empty
            // string, never null.
            if (string.IsNullOrWhiteSpace(userAcctFile) || !fileSystem.FileExists(userAcctFile))
            {
                return string.Empty;
            }

            using var stream = fileSystem.OpenRead(userAcctFile);
            // No serializer options are passed, so System.Text.Json defaults decide how properties
            // map onto MTRAccountInfo.
            var raw = JsonSerializer.Deserialize<MTRAccountInfo>(stream);
            return raw?.DisplayName ?? string.Empty;
        }
        catch (Exception e)
        {
            logger.LogError(e,"Error occurred while parsing MTR user display name from {UserAcctFile}.", userAcctFile);
            return string.Empty;
        }

    }

    public string GetMTRUserDisplayName()
    {
        try
        {
            // Searches under the default profile, e.g. C:\Users\Skype, and passes the result to
            // ParseMTRUserDisplayName, which turns a blank path into an empty string.
            var mtrAppAccountPathFile = FindUserMTRAccountFile(Path.Combine(systemDriveLetter, "Users", DefaultMTRUser));
            return ParseMTRUserDisplayName(mtrAppAccountPathFile);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error occurred while attempting to find MTR user account display name");
            return string.Empty;
        }
    }
}
