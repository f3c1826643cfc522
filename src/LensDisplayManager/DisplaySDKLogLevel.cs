/*
 * Copies the effective Serilog minimum level into a per-user registry string value, mapped onto
 * the SDK's five levels. Initialize finds the lowest level the current Log.Logger has enabled,
 * maps it, and passes the enum name to InitializeWithLogLevel. That method writes only when the
 * stored value differs, and it logs errors instead of throwing. Initialize must run after
 * Log.Logger is configured.
 */
using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using System;

namespace LensDisplayManager
{
    public class DisplaySDKLogLevel
    {
        private enum DisplaySDKLogEvent
        {
            Critical = 0,
            Error = 1,
            Warning = 2,
            Informational = 3,
            Verbose = 4
        }

        private const string _registryPath = "Software\\\\HP\\\\ExternalDisplayControl";
        private const string _registryKey = "LogLevel";

        public static void Initialize()
        {
            LogEventLevel serilogLevel = GetCurrentSerilogLogLevel();
            // ToString yields the enum name, not its number. A Serilog minimum of Debug becomes
            // DisplaySDKLogEvent.Verbose and the registry string "Verbose".
            string registryValue = MapSerilogLevelToEventLevel(serilogLevel).ToString();
            InitializeWithLogLevel(_registryPath, _registryKey, registryValue);
        }

        public static void InitializeWithLogLevel(string registryPath, string registryKey, string registryValue)
        {
            try
            {
                // Null or empty arguments only log a warning, and the registry is not touched.
                if (string.IsNullOrEmpty(registryPath) || string.IsNullOrEmpty(registryKey) || string.IsNullOrEmpty(registryValue))
                {
                    Log.Warning("Invalid parameters provided to InitializeWithLogLevel. RegistryPath: {RegistryPath}, RegistryKey: {RegistryKey}, RegistryValue: {RegistryValue}",
                        registryPath, registryKey, registryValue);
                    return;
                }

                // CreateSubKey opens the key under HKEY_CURRENT_USER and creates it if it is
                // missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    if (key != null)
                    {
                        // Check if the value exists and is different from what we want to set
                        object currentValue = key.GetValue(registryKey);
                        // Writes when the value is missing, is not a string (a DWORD, for
                        // example), or differs by ordinal comparison. Repeated starts with the
                        // same level therefore leave it alone.
                        if (!(currentValue is string currentString && string.Equals(currentString, registryValue, StringComparison.Ordinal)))
                        {
                            Log.Information("Setting Display SDK log level to {LogLevel} in registry at {RegistryPath}\\{RegistryKeyName}",
                                registryValue, registryPath, registryKey);
                            key.SetValue(registryKey, registryValue, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry failures such as denied access are logged and swallowed, so startup
                // continues.
                Log.Error(ex, "Failed to set Display SDK log level in registry at {RegistryPath}\\{RegistryKeyName}",
                    registryPath, registryKey);
            }
        }

        private static LogEventLevel GetCurrentSerilogLogLevel()
        {
            ILogger logger = Log.Logger;
            
            // Check each log level from most verbose to least verbose
            var logLevels = new[] { LogEventLevel.Verbose, LogEventLevel.Debug, LogEventLevel.Information, 
                                   LogEventLevel.Warning, LogEventLevel.Error, LogEventLevel.Fatal };
            
            // The first enabled level in ascending order is the logger's effective minimum. With a
            // Warning minimum, Verbose, Debug and Information fail, and Warning is returned.
            foreach (var level in logLevels)
            {
                if (logger.IsEnabled(level))
                {
                    return level;
                }
            }
            
            // Default to Informational if no level is enabled (shouldn't happen in practice)
            return LogEventLevel.Information;
        }

        /// <summary>
        /// Debug has no SDK counterpart and folds into Verbose, and Fatal becomes Critical. Any
        /// value outside the Serilog enum falls back to Informational.
        /// </summary>
        private static DisplaySDKLogEvent MapSerilogLevelToEventLevel(LogEventLevel serilogLevel)
        {
            switch (serilogLevel)
            {
                case LogEventLevel.Verbose:
                    return DisplaySDKLogEvent.Verbose;
                case LogEventLevel.Debug:
                    return DisplaySDKLogEvent.Verbose;
                case LogEventLevel.Information:
                    return DisplaySDKLogEvent.Informational;
                case LogEventLevel.Warning:
                    return DisplaySDKLogEvent.Warning;
                case LogEventLevel.Error:
                    return DisplaySDKLogEvent.Error;
                case LogEventLevel.Fatal:
                    return DisplaySDKLogEvent.Critical;
                default:
                    return DisplaySDKLogEvent.Informational;
            }
        }
    }
}
