/*
 * Maps manufacturer codes to vendor ID strings in a static table, filled once from
 * Config/ManufacturerVendorIds.json under the application base directory. Lookups are exact,
 * case-sensitive key matches.
 */
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.IO;

namespace DisplayManagerCore.Defines
{
	public static class DisplayVendorIdDefines
	{
		/// <summary>
		/// This runs on first use of the class, so a malformed file makes the type initializer
		/// throw and leaves the class unusable.
		/// </summary>
		public static Dictionary<string, string> ManufacturerVendorIDs = LoadManufacturerVendorIDs();
		private static Dictionary<string, string> LoadManufacturerVendorIDs()
		{
			var configFilePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config", "ManufacturerVendorIds.json");

			if (!File.Exists(configFilePath))
			{
				Log.Warning("ManufacturerVendorIds.json not found, using default vendor ID for HP.");
				// Without the file, the table holds only this single built-in entry.
				return new Dictionary<string, string>
				{
					{ "HPN", "0x03F0" }, // Default HP vendor ID
				};
			}
			// A file containing just JSON null deserializes to null, which becomes an empty table.
			return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(configFilePath)) ?? new Dictionary<string, string>();
		}

		public static bool IsManufacturerSupported(string manufacturer)
		{
			if (string.IsNullOrEmpty(manufacturer))
			{
				return false;
			}
			return ManufacturerVendorIDs.ContainsKey(manufacturer);
		}

		public static string GetVendorID(string manufacturer)
		{
			if (!IsManufacturerSupported(manufacturer))
			{
				// A null, empty or unknown manufacturer yields an empty string, not an exception.
				return string.Empty;
			}
			return ManufacturerVendorIDs[manufacturer];
		}
	}
}
