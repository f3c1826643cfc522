/*
 * Record carrying a requested firmware update: version, archive URL, stepped versions and an
 * explicit-version flag held as a string, all defaulting to empty.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
	public record FirmwareUpdateRequestedData
	{
		public string Version { get; set; } = string.Empty;
		public string ArchiveUrl { get; set; } = string.Empty;
		public List<string> SteppedVersionsList { get; set; } = new List<string>();
		public string IsExplicitVersion { get; set; } = string.Empty;
	};
}
