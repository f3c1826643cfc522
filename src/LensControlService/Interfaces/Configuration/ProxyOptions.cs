using System;

namespace LensControlService.Interfaces.Configuration
{
	/// <summary>
	/// Init-only record, so values are fixed once set. When the section is absent, all members
	/// default to empty, never null. Record equality compares VerificationUrls by array reference,
	/// not by content.
	/// </summary>
	public record ProxyOptions
	{
		/// <summary>
		/// Configuration section name these options bind from.
		/// </summary>
		public const string Section = "Proxy";

		/// <summary>
		/// Gets the proxy server ip address and port in form of '{host}:{port}'
		/// This value must equal the setting value on system proxy.
		/// </summary>
		public string ProxyServer { get; init; } = string.Empty;

		/// <summary>
		/// Gets the proxy bypass setting value separated by ';'.
		/// This value must equal the setting value on system proxy.
		/// </summary>
		public string BypassList { get; init; } = string.Empty;

		/// <summary>
		/// Array of url to verify that the proxy is working correctly.
		/// </summary>
		public string[] VerificationUrls { get; init; } = Array.Empty<string>();
	}
}
