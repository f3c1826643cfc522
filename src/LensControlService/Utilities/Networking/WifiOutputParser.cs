/*
 * Turns the text lines of a netsh-style wireless network listing into one bracketed string of
 * per-SSID entries. A single pass tracks the current SSID and collects its authentication and
 * encryption values into case-insensitive sets. For each BSSID line it looks ahead for that
 * BSSID's signal and keeps the strongest BSSID per SSID. A second pass emits one entry for each
 * SSID that got at least one BSSID, merging its sets through MergeAuthTypes and
 * MergeEncryptionTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Utilities.Networking
{
	public static class WifiOutputParser
	{
		private const string SsidPrefix = "SSID ";
		private const string AuthenticationPrefix = "Authentication";
		private const string EncryptionPrefix = "Encryption";
		private const string BssidPrefix = "BSSID";
		private const string SignalPrefix = "Signal";

		private const string OpenAuthUpper = "OPEN";

		private const string EssTag = "[ESS]";
		private const string WpsTag = "[WPS]";

		private const string RsnPskFormat = "[RSN-PSK-{0}]";
		private const string EncryptionFormat = "[{0}-PSK-{1}]";

		private const string EncryptionTkip = "TKIP";
		private const string EncryptionCcmp = "CCMP";
		private const string EncryptionCcmpTkip = "CCMP+TKIP";
		private const string EncryptionNone = "NONE";

		private const string Wpa2Personal = "WPA2-PERSONAL";
		private const string WpaPersonal = "WPA-PERSONAL";
		private const string Wpa2 = "WPA2";
		private const string Wpa = "WPA";
		private const string Wpa2Enterprise = "WPA2-ENTERPRISE";
		private const string WpaEnterprise = "WPA-ENTERPRISE";

		public static string ParseNetshOutputToSettingValue(string[] lines)
		{
			var ssidSections = new List<string>();
			// Only SSIDs that end up in this map are emitted, so an SSID header with no BSSID
			// lines produces no entry.
			var ssidToBestSignal = new Dictionary<string, (string bssid, int signalStrength)>();
			var ssidToAuthSet = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
			var ssidToEncryptionSet = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

			string? currentSsid = null;

			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();

				if (line.StartsWith(SsidPrefix, StringComparison.OrdinalIgnoreCase) && line.Contains(":"))
				{
					// Splitting at the first colon only keeps any colons inside the SSID name.
					string[] parts = line.Split(new[] { ':' }, 2);
					currentSsid = parts.Length > 1 ? parts[1].Trim() : "";
					if (string.IsNullOrEmpty(currentSsid)) currentSsid = "";

					// A repeated SSID header reuses and extends the sets created the first time.
					if (!ssidToAuthSet.ContainsKey(currentSsid))
						ssidToAuthSet[currentSsid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

					if (!ssidToEncryptionSet.ContainsKey(currentSsid))
						ssidToEncryptionSet[currentSsid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				}
				else if (line.StartsWith(AuthenticationPrefix, StringComparison.OrdinalIgnoreCase))
				{
					if (currentSsid != null)
					{
						string auth = line.Split(new[] { ':' }, 2)[1].Trim();
						if (string.Equals(auth, "Open", StringComparison.OrdinalIgnoreCase))
						{
							auth = OpenAuthUpper;
						}
						ssidToAuthSet[currentSsid].Add(auth);
					}
				}
				else if (line.StartsWith(EncryptionPrefix, StringComparison.OrdinalIgnoreCase))
				{
					if (currentSsid != null)
					{
						string enc = line.Split(new[] { ':' }, 2)[1].Trim();
						ssidToEncryptionSet[currentSsid].Add(enc);
					}
				}
				else if (line.StartsWith(BssidPrefix, StringComparison.OrdinalIgnoreCase) && currentSsid != null)
				{
					// Splitting at the first colon keeps the colon-separated BSSID address whole.
					string bssid = line.Split(new[] { ':' }, 2)[1].Trim();
					int signal = 0;

					// Looks ahead for the first Signal line and stops at the next BSSID or SSID
					// line, so a signal is never taken from another access point. If no Signal
					// line is found, or it fails to parse, the signal stays 0; for example "Signal
					// : 87%" yields 87.
					for (int j = i + 1; j < lines.Length; j++)
					{
						string nextLine = lines[j].Trim();
						if (nextLine.StartsWith(SignalPrefix, StringComparison.OrdinalIgnoreCase))
						{
							int.TryParse(nextLine.Split(new[] { ':' }, 2)[1].Trim().Replace("%", ""), out signal);
							break;
						}
						if (nextLine.StartsWith(BssidPrefix, StringComparison.OrdinalIgnoreCase) ||
							nextLine.StartsWith(SsidPrefix, StringComparison.OrdinalIgnoreCase))
							break;
					}

					// Strict less-than keeps the first BSSID on ties, so two BSSIDs both at 70
					// keep the earlier one.
					if (!ssidToBestSignal.ContainsKey(currentSsid) || ssidToBestSignal[currentSsid].signalStrength < signal)
					{
						ssidToBestSignal[currentSsid] = (bssid, signal);
					}
				}
			}

			foreach (var ssid in ssidToBestSignal.Keys)
			{
				string bssid = ssidToBestSignal[ssid].bssid;
				int signal = ssidToBestSignal[ssid].signalStrength;

				string authTypesMerged = MergeAuthTypes(ssidToAuthSet[ssid]);
				string encryptionTypesMerged = MergeEncryptionTypes(ssidToEncryptionSet[ssid]);

				// For example, auth {WPA2-Personal} and encryption {CCMP} give
				// "[WPA2-PSK-CCMP][RSN-PSK-CCMP][ESS][WPS]".
				string encryption = string.Format(EncryptionFormat, authTypesMerged, encryptionTypesMerged)
								  + string.Format(RsnPskFormat, encryptionTypesMerged)
								  + EssTag
								  + WpsTag;

				// Doubled braces emit literal braces, and network_id is always -1.
				string entry = $"{{bssid:{bssid},encryption_type:{encryption},network_id:-1,signal_strength:{signal},ssid:{ssid}}}";
				ssidSections.Add(entry);
			}

			// With no BSSID lines at all the result is "[]".
			return "[" + string.Join(",", ssidSections) + "]";
		}

		/// <summary>
		/// Uppercases the values, maps WPA2-PERSONAL to WPA2 and WPA-PERSONAL to WPA, drops
		/// WPA-ENTERPRISE when WPA2-ENTERPRISE is present and OPEN when any other type is, then
		/// joins the sorted values with '+'. For example, {WPA-Personal, WPA2-Personal} gives
		/// "WPA+WPA2". An empty set gives an empty string.
		/// </summary>
		private static string MergeAuthTypes(HashSet<string> auths)
		{
			var normalized = auths
				.Select(a => a.ToUpperInvariant())
				.Select(a => a == Wpa2Personal ? Wpa2 : a == WpaPersonal ? Wpa : a)
				.Distinct()
				.ToList();

			if (normalized.Contains(Wpa2Enterprise) && normalized.Contains(WpaEnterprise))
				normalized.Remove(WpaEnterprise);

			if (normalized.Contains(OpenAuthUpper) && normalized.Count > 1)
				normalized.Remove(OpenAuthUpper);

			return string.Join("+", normalized.OrderBy(a => a));
		}

		private static string MergeEncryptionTypes(HashSet<string> encryptions)
		{
			var normalized = encryptions
				.Select(e => e.ToUpperInvariant())
				.Distinct()
				.ToList();

			// These are substring checks, so an existing CCMP+TKIP entry counts toward both flags.
			bool hasTkip = normalized.Any(e => e.Contains(EncryptionTkip));
			bool hasCcmp = normalized.Any(e => e.Contains(EncryptionCcmp));

			if (hasTkip && hasCcmp)
			{
				// Only the exact TKIP and CCMP entries are replaced by a single CCMP+TKIP, so
				// {CCMP, TKIP} becomes "CCMP+TKIP".
				normalized.RemoveAll(e => e == EncryptionTkip || e == EncryptionCcmp);
				normalized.Add(EncryptionCcmpTkip);
			}

			// NONE survives only when it is the sole value.
			if (normalized.Contains(EncryptionNone) && normalized.Count > 1)
				normalized.Remove(EncryptionNone);

			return string.Join("+", normalized.OrderBy(e => e));
		}
	}
}
