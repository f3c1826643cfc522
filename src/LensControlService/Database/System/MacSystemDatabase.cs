/*
 * Answers system queries on macOS from key/value pairs read out of plist files at construction.
 * The constructor takes the file paths from the MacRegistryPlistFiles configuration section and
 * flattens every dict in those files into one shared string map. The version and install-mode
 * getters then just look up fixed keys in that map. Queries with no plist key behind them return
 * fixed empty, false or Unknown values.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LensControlService.Database.System
{
    public class MacSystemDatabase : Interfaces.Database.ISystemDatabase
    {
        private readonly ILogger<MacSystemDatabase> logger;
        private readonly Interfaces.IFileSystem fileSystem;
        private readonly IConfiguration configuration;
        /// <summary>
        /// Keys come from plist key elements. Values are stored trimmed, and the first value seen
        /// for a key is the one kept.
        /// </summary>
        private readonly Dictionary<string, string> registryPlistData = new Dictionary<string, string>();

        public MacSystemDatabase(ILogger<MacSystemDatabase> logger, IConfiguration configuration, Interfaces.IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            this.configuration = configuration;
            this.logger = logger;

            // Loading happens before the log line below, so the logged keys show everything that
            // was read.
            LoadRegistryPlistFiles(this.configuration.GetSection("MacRegistryPlistFiles")?.Get<List<string>>());
            this.logger.LogInformation("Loaded registry plist data: {String}", string.Join(',', registryPlistData.Keys));
        }

        private void LoadRegistryPlistFiles(List<string> plistFilesConfig)
        {
            // A missing or unbindable configuration section gives null here, which is treated as
            // no files.
            IEnumerable<string> plistFiles = plistFilesConfig ?? Enumerable.Empty<string>();

            logger.LogInformation("Loading registry plist files: {String}", string.Join(',', plistFiles));

            foreach (string prefFile in plistFiles)
            {
                if (fileSystem.FileExists(prefFile))
                {
                    try
                    {
                        // Within each dict, Descendants also covers nested dicts, and the nth key
                        // is paired with the nth non-key child; Zip stops at the shorter list. For
                        // example, <key>noData</key><string>1</string> yields noData="1".
                        var combinedSources = XDocument.Parse(fileSystem.ReadAllText(prefFile))
                            .Descendants("dict")
                            .SelectMany(d => d.Elements("key")
                            .Zip(d.Elements().Where(e => e.Name != "key"),
                                (k, v) => new { Key = k, Value = v }));

                        foreach (var source in combinedSources)
                        {
                            // Elements with no text, such as <true/>, are skipped. Whitespace-only
                            // text still passes this check and is stored as an empty string after
                            // trimming.
                            if (!string.IsNullOrEmpty(source.Value.Value))
                            {
                                // TryAdd keeps the earlier value when files or dicts repeat a key,
                                // so earlier configured files win.
                                registryPlistData.TryAdd(source.Key.Value, source.Value.Value.Trim());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Error reading file {File}", prefFile);
                    }
                }
                else
                {
                    logger.LogWarning("File {File} does not exist.", prefFile);
                }
            }
        }

        public string GetDeviceId()
        {
            return string.Empty;
        }

        public Dictionary<string, string> GetInstalledCalveBex()
        {
            return new();
        }

        public string GetLensDesktopProductVersion()
        {
            return registryPlistData.GetValueOrDefault("Version");
        }

        public string GetProductVersion()
        {
            // The PSCombinedInstallerVersion value is preferred, then LDCombinedInstallerVersion.
            // An empty string counts as absent here.
            var ps = GetValnenexStudioProductVersion();
            if (!string.IsNullOrEmpty(ps))
                return ps;

            var legacy = GetLDCombinedProductVersion();
            if (!string.IsNullOrEmpty(legacy))
                return legacy;

            return null;
        }

        string GetValnenexStudioProductVersion()
        {
            return registryPlistData.GetValueOrDefault("PSCombinedInstallerVersion");
        }

        public string GetMachineGuid()
        {
            return string.Empty;
        }

        public Interfaces.ClientContext.Context GetRoomContext()
        {
            return Interfaces.ClientContext.Context.Unknown;
        }

        public bool IsLensDesktopInstalledInNoDataMode()
        {
            var value = registryPlistData.GetValueOrDefault("noData");
            // Only an exact "1" after trimming counts as enabled. A missing key, "true" or "0" all
            // give false.
            return "1" == value;
        }

        public bool IsLensDesktopInstalledInNoUserInfoMode()
        {
            var value = registryPlistData.GetValueOrDefault("noUserInfo");
            return "1" == value;
        }

        public bool IsLensDesktopInstalledLoginless()
        {
            // Any non-empty Tenant Token value counts as loginless; the value itself is not
            // checked.
            return !string.IsNullOrEmpty(registryPlistData.GetValueOrDefault("Tenant Token"));
        }

        public string GetRoomLoginlessToken()
        {
            return string.Empty;
        }

        public void RemoveMtrLogPath(string path)
        {
        }

        public void SetMtrLogPath(string path)
        {
        }

        string GetLDCombinedProductVersion()
        {
            return registryPlistData.GetValueOrDefault("LDCombinedInstallerVersion");
        }

        public string GetRoomProductVersion()
        {
            return string.Empty;
        }

        public bool IsPreloaded()
        {
            return false;
        }
    }
}
