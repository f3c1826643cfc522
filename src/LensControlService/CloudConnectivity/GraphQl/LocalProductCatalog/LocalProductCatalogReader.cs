/*
 * Builds a pid-to-firmware map by rescanning a catalog directory on every call. Each subfolder
 * named as a hex number is one pid, and it counts only if it holds both the firmware archive and a
 * rules file. Nothing is cached, so disk changes show up on the next call. The root path is read
 * from LensOptions once, at construction.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog

{
	public class LocalProductCatalogReader : ILocalProductCatalogReader
	{
		private readonly ILogger<LocalProductCatalogReader> logger;
		private readonly IFileSystem fileSystem;
		private readonly string localProductCatalogPath = string.Empty;

		public LocalProductCatalogReader(ILogger<LocalProductCatalogReader> logger, IFileSystem fileSystem, IOptions<LensOptions> lensOptions)
		{
			this.logger = logger;
			this.fileSystem = fileSystem;
			this.localProductCatalogPath = lensOptions.Value.ProductCatalogPath;
		}

		public ConcurrentDictionary<string, LocalProductCatalogEntry> ReadAllFirmwareAvailable()
		{
			var localProductCatalog = new ConcurrentDictionary<string, LocalProductCatalogEntry>(StringComparer.OrdinalIgnoreCase);

			var pidFolders = fileSystem.GetDirectories(localProductCatalogPath);
			// An empty root gives an empty map with a warning; folders that are all rejected by
			// the hex filter below also give an empty map, but silently.
			if (!pidFolders.Any())
			{
				logger.LogWarning("No PID folder available for path {Localproductcatalogpath}", localProductCatalogPath);
				return localProductCatalog;
			}

			// Accepts "0x3A" and "3a" but rejects "3A-old" or "v3A", so stray folders are ignored.
			var hexRegex = new Regex(@"^(0x[a-fA-F0-9]+|[a-fA-F0-9]+)$");

			pidFolders = pidFolders
				.Where(x => hexRegex.IsMatch(fileSystem.GetFileName(x)))
				.ToArray();

			foreach (var pidFolderPath in pidFolders)
			{
				// Path.Combine keeps pidFolderPath as is when it is rooted and prefixes the
				// catalog root otherwise.
				var pidFilePaths = fileSystem.GetFiles(Path.Combine(localProductCatalogPath, pidFolderPath));

				if (pidFilePaths.Any())
				{
					var entry = new LocalProductCatalogEntry();

					foreach (var pidFilePath in pidFilePaths)
					{
						var pidFileName = fileSystem.GetFileName(pidFilePath);
						// The name comparison is exact and case-sensitive, so "DFU.zip" is not
						// recognized.
						if (pidFileName == LocalProductCatalogFileNames.Firmware)
						{
							entry.PathToFirmwareFile = pidFilePath;
						}
						else if (pidFileName == LocalProductCatalogFileNames.RulesJson)
						{
							// Malformed JSON throws out of the whole scan; a file holding just
							// null leaves Rules null, so the folder is skipped.
							var rules = JsonSerializer.Deserialize<RulesJson>(fileSystem.ReadAllText(pidFilePath), DefaultJsonOptions.Deserialize);
							entry.Rules = rules;
						}
					}

					if (!string.IsNullOrWhiteSpace(entry.PathToFirmwareFile) && entry.Rules != null)
					{
						// TryAdd keeps the first folder when two names differ only in case, since
						// the map ignores case.
						localProductCatalog.TryAdd(fileSystem.GetFileName(pidFolderPath), entry);
					}
				}
			}
			return localProductCatalog;
		}
	}
}
