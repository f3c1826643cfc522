/*
 * Reads and writes installation, identity and configuration values in the Windows registry through
 * an injected registry tool, behind a system database interface. Each public method opens one
 * subkey, reads one named value and turns it into a string, flag, enum or dictionary. A missing
 * key or value, or any exception, gives a fixed default: an empty dictionary, null, an empty
 * string, false or Context.Mtr. Exceptions are logged, not rethrown. Two methods rewrite a
 * multi-string value to add or remove one path. GetProductVersion tries two private version
 * readers in order. The only shared state is the readonly subkey paths and constants.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Web;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Logging;

namespace LensControlService.Database;

/// <summary>
/// Both constructor parameters are captured. The logger is used directly, and the registry tool is
/// kept in a field for every registry access.
/// </summary>
public class WindowsRegistrySystemDatabase(ILogger<WindowsRegistrySystemDatabase> logger, IWindowsRegistryTool registryTool) : ISystemDatabase
{
    private readonly IWindowsRegistryTool _registryTool = registryTool;

    /// <summary>
    /// Opens the uninstall key, then one subkey per product-code constant, and adds a fixed display
    /// name mapped to DisplayVersion for each one found. The result holds zero to two entries. If
    /// the second lookup throws, the first entry stays in the returned dictionary.
    /// </summary>
    public Dictionary<string, string> GetInstalledCalveBex()
    {
        var results = new Dictionary<string, string>();
        try
        {
            using IRegistryKey? view64 = _registryTool.OpenSubKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            using IRegistryKey? hpKey = view64?.OpenSubKey(HPConsoleControlProductCode, true);
            using IRegistryKey? audioKey = view64?.OpenSubKey(ValnenexAudioServiceProductCode, true);
            // hpKey is null either when the uninstall key is missing, through the null-conditional
            // call, or when that product subkey does not exist.
            if (hpKey != null)
            {
                var version = _registryTool.GetValue(hpKey, "DisplayVersion");
                // A value that is present but whose ToString gives null is stored as an empty
                // string rather than skipped.
                if (version is not null)
                    results.Add("IXVEVO Console Control", version.ToString() ?? string.Empty);
            }

            if (audioKey != null)
            {
                var version = _registryTool.GetValue(audioKey, "DisplayVersion");
                if (version is not null)
                    results.Add("E70 Audio Service", version.ToString() ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to list Calvebex installed on system");
        }

        return results;
    }

    /// <summary>
    /// An empty string counts as absent here, just like null. For example, a Version value of ""
    /// falls through to the combined-installer reader.
    /// </summary>
    public string? GetProductVersion()
    {
        string? version = GetValnenexStudioProductVersion();
        if (!string.IsNullOrEmpty(version))
        {
            return version;
        }

        string? ldCombinedVersion = GetLDCombinedProductVersion();
        if (!string.IsNullOrEmpty(ldCombinedVersion))
        {
            return ldCombinedVersion;
        }

        return null;
    }

    private string? GetValnenexStudioProductVersion()
    {
        try
        {
            var name = "Version";
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            string? value = null;
            if (key is null)
            {
                logger.LogInformation("Valnenex Studio product version registry key missing; returning null");
                return null;
            }

            // The "as string" cast turns any non-string registry value, such as a numeric one,
            // into null.
            value = _registryTool.GetValue(key, name) as string;
            // The value is HTML-encoded before logging, and null is logged as an empty string.
            logger.LogInformation("Valnenex Studio product version read. Version={Version}", HttpUtility.HtmlEncode(value ?? string.Empty));

            return value;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting Valnenex Studio product version");
        }

        return null;
    }

    /// <summary>
    /// Path.Combine inserts the platform separator, which on Windows is the backslash that registry
    /// paths use.
    /// </summary>
    private readonly string _lensDesktopSubKeyPath = Path.Combine("SOFTWARE", "Valnenex", "Valnenex Lens Desktop");
    private readonly string _lensRoomSubKeyPath = Path.Combine("SOFTWARE", "IXVEVO Inc.", "Valnenex Lens Room");
    public const string MACHINE_GUID_KEY = @"SOFTWARE\Microsoft\Cryptography";
    public const string MACHINE_GUID_VALUE = "MachineGuid";
    public const string DESKTOP1_KEY = @"Software\Valnenex, Inc.\Poly Lens";
    public const string DEVICEID_VALUE = "IOT_DEVICE_ID";

    /// <summary>
    /// These codes are opened as subkey names directly under the uninstall key in
    /// GetInstalledCalveBex.
    /// </summary>
    public const string HPConsoleControlProductCode = "{94C30899-21BE-4C1B-92D7-D514AEDAE704}";
    public const string ValnenexAudioServiceProductCode = "{F8DF48B2-5773-4E25-BE83-2B13CB5FE6B2}";

    /// <summary>
    /// Reads the multi-string value, appends the path if it is not already listed, and writes the
    /// whole array back. For example, existing ["A","B"] with path "C" writes ["A","B","C"], and
    /// with path "B" writes ["A","B"] unchanged. A missing value is treated as an empty list, so
    /// only the path is written.
    /// </summary>
    public void SetMtrLogPath(string path)
    {
        var name = "Oem-Tracing";
        var view64Install = @"SOFTWARE\Microsoft\SkypeRoomSystem";
        try
        {
            // A null path returns before anything is logged or opened.
            if (path == null)
                return;

            logger.LogInformation("Adding {Path} from Windows Registry", Logger.SanitizeForLogs(path));

            using IRegistryKey? view64Key = _registryTool.OpenSubKey(Registry.LocalMachine, view64Install);
            // When the key is missing, nothing is created and nothing is written.
            if (view64Key == null)
                return;

            string[]? paths = _registryTool.GetValue(view64Key, name) as string[];
            if (paths == null)
                paths = [];

            List<string> logFolders = [.. paths];
            // String == is an ordinal, case-sensitive match, so "C:\Logs" and "c:\logs" would both
            // be kept.
            if (!logFolders.Any(item => item == path))
            {
                logFolders.Add(path);
            }
            // The value is written back even when nothing was added.
            _registryTool.SetValue(view64Key, name, logFolders.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error setting registry log path");
        }
    }

    /// <summary>
    /// Removes one path from the same multi-string value that SetMtrLogPath edits. List.Remove
    /// drops only the first match: ["A","B","A"] minus "A" becomes ["B","A"]. The array is
    /// rewritten even when the path was not found.
    /// </summary>
    public void RemoveMtrLogPath(string path)
    {
        // This null check and the logging sit outside the try block, unlike in SetMtrLogPath.
        if (path == null)
            return;
        logger.LogInformation("Removing {Path} from Windows Registry", Logger.SanitizeForLogs(path));
        var name = "Oem-Tracing";
        var view64Install = @"SOFTWARE\Microsoft\SkypeRoomSystem";
        try
        {
            using IRegistryKey? view64Key = _registryTool.OpenSubKey(Registry.LocalMachine, view64Install);
            if (view64Key == null)
                return;
            string[]? paths = _registryTool.GetValue(view64Key, name) as string[];
            // When the value is missing, the method returns without writing, so no empty value
            // gets created.
            if (paths == null)
                return;

            List<string> logFolders = [.. paths];
            _ = logFolders.Remove(path);
            _registryTool.SetValue(view64Key, name, logFolders.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error removing registry log path");
        }
    }

    /// <summary>
    /// Reads the device id from the current-user hive, not the local-machine hive. The "is object"
    /// pattern fails for a null value, so a missing value falls through to an empty string.
    /// </summary>
    public string GetDeviceId()
    {
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.CurrentUser, DESKTOP1_KEY);
            if (key != null && _registryTool.GetValue(key, DEVICEID_VALUE) is object value)
            {
                var deviceId = value?.ToString() ?? string.Empty;
                logger.LogInformation("Legacy Lens Desktop device id retrieved. DeviceId={DeviceId}", Logger.SanitizeForLogs(deviceId));
                return deviceId;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Lookup error of legacy Lens Desktop device id");
        }

        return string.Empty;
    }

    /// <summary>
    /// Same flow as GetDeviceId but under the local-machine hive. A missing key, a missing value or
    /// an error all yield an empty string.
    /// </summary>
    public string GetMachineGuid()
    {
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, MACHINE_GUID_KEY);
            if (key != null && _registryTool.GetValue(key, MACHINE_GUID_VALUE) is object value)
            {
                var machineGuid = value?.ToString() ?? string.Empty;
                logger.LogInformation("Fallback machine GUID retrieved. Value={MachineGuid}", Logger.SanitizeForLogs(machineGuid));
                return machineGuid;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting machine GUID");
        }

        return string.Empty;
    }

    /// <summary>
    /// Only a string value exactly equal to "1" counts as true. A numeric 1, "1 " or "true" all
    /// give false.
    /// </summary>
    public bool IsLensDesktopInstalledInNoDataMode()
    {
        var name = "noData";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            string? value = null;
            if (key != null)
                value = _registryTool.GetValue(key, name) as string;

            return value == "1";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting noData mode");
        }

        return false;
    }

    /// <summary>
    /// Uses the same "1" rule and subkey as the noData check, with a different value name.
    /// </summary>
    public bool IsLensDesktopInstalledInNoUserInfoMode()
    {
        var name = "noUserInfo";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            string? value = null;
            if (key != null)
                value = _registryTool.GetValue(key, name) as string;

            return value == "1";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting noUserInfo mode");
        }

        return false;
    }

    /// <summary>
    /// Reads a hard-coded room subkey path rather than the _lensRoomSubKeyPath field. It returns
    /// null when the key is missing or the value is not a string.
    /// </summary>
    public string? GetRoomProductVersion()
    {
        var subKeyName = @"SOFTWARE\Hp Inc.\Poly Lens Room";
        var name = "StudioInstallerVersion";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, subKeyName);
            string? value = null;
            if (key is null)
            {
                logger.LogInformation("LD combined installer version registry key missing; returning null");
                return null;
            }

            value = _registryTool.GetValue(key, name) as string;

            logger.LogInformation("LD combined installer version read. Version={Version}", HttpUtility.HtmlEncode(value ?? string.Empty));

            return value;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting room version");
        }

        return null;
    }

    /// <summary>
    /// Defaults to Context.Mtr. Zoom is returned only when the value, lowercased, equals the
    /// lowercased enum name, so "ZOOM" or "Zoom" match. Any other text, including empty, gives Mtr.
    /// </summary>
    public Context GetRoomContext()
    {
        var subKeyName = @"SOFTWARE\Hp Inc.\Poly Lens Room";
        var name = "PCRoomType";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, subKeyName);
            if (key is null)
            {
                return Context.Mtr;
            }

            // Unlike most methods here, this value is read from the key object itself rather than
            // through _registryTool.GetValue.
            object? value = key.GetValue(name);
            if (value is null)
            {
                return Context.Mtr;
            }

            string? valueString = value?.ToString()?.ToLower() ?? string.Empty;
            if (valueString == (Context.Zoom.ToString().ToLower()))
            {
                return Context.Zoom;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting room context");
        }

        return Context.Mtr;
    }

    /// <summary>
    /// Returns the token from the room subkey. Missing, empty or whitespace-only values all give an
    /// empty string, so callers can test with string.IsNullOrEmpty.
    /// </summary>
    public string GetRoomLoginlessToken()
    {
        var name = "Tenant Token";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensRoomSubKeyPath);
            if (key is null)
            {
                return string.Empty;
            }

            object? value = key.GetValue(name);
            if (value is null)
            {
                return string.Empty;
            }

            string? token = value?.ToString() ?? string.Empty;
            return string.IsNullOrWhiteSpace(token) ? string.Empty : token;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting LD Tenant Token value from registry");
        }

        return string.Empty;
    }

    /// <summary>
    /// True only when the desktop subkey holds a token value that is not empty or whitespace. This
    /// uses the same value name as GetRoomLoginlessToken, under a different subkey.
    /// </summary>
    public bool IsLensDesktopInstalledLoginless()
    {
        var name = "Tenant Token";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            if (key is null)
            {
                return false;
            }

            object? value = key.GetValue(name);
            if (value is null)
            {
                return false;
            }

            string? token = value?.ToString() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting if LD is loginless");
        }

        return false;
    }

    /// <summary>
    /// Fallback reader used by GetProductVersion. It reads a second value name under the same
    /// desktop subkey as GetValnenexStudioProductVersion.
    /// </summary>
    private string? GetLDCombinedProductVersion()
    {
        try
        {
            var name = "LDCombinedInstallerVersion";
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            string? value = null;
            if (key is null)
            {
                logger.LogInformation("LD combined installer version registry key missing; returning null");
                return null;
            }

            value = _registryTool.GetValue(key, name) as string;

            logger.LogInformation("LD combined installer version read. Version={Version}", HttpUtility.HtmlEncode(value ?? string.Empty));

            return value;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting LD combined installer product version");
        }

        return null;
    }

    /// <summary>
    /// Unlike the noData checks, this logs the value even when the key is missing, logging it as an
    /// empty string. It then applies the same exact "1" rule.
    /// </summary>
    public bool IsPreloaded()
    {
        var name = "Preload";
        try
        {
            using IRegistryKey? key = _registryTool.OpenSubKey(Registry.LocalMachine, _lensDesktopSubKeyPath);
            string? value = null;
            if (key != null)
                value = _registryTool.GetValue(key, name) as string;
            
            logger.LogInformation("Preload registry value read. Value={Value}", HttpUtility.HtmlEncode(value ?? string.Empty));
            
            return value == "1";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting PRELOAD value");
        }

        return false;
    }
}
