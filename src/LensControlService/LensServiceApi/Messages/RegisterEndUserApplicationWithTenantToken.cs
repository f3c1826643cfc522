using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using Destructurama.Attributed;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Information needed to hook up the proxy agent to a tenant and get the user name
	/// </summary>
	public record RegisterEndUserApplicationWithTenantToken : LensClientApiMessage
	{
		/// <summary>
		/// The Entra ID application's token for the tenant
		/// </summary>
		[LogMasked(Text = "***", ShowFirst = 3)]
		public string TenantToken { get; init; } = string.Empty;

		/// <summary>
		/// The  build number of the proxy agent
		/// </summary>
		public string ProxyAgentVersion { get; init; } = string.Empty;

		/// <summary>
		/// The user's mail address from their Entra ID account
		/// </summary>
		public string Mail { get; init; } = string.Empty;

		/// <summary>
		/// The user's username from their Entra ID account
		/// </summary>
		public string UserName { get; init; } = string.Empty;

		/// <summary>
		/// The user's display name from their Entra ID account
		/// </summary>
		public string FullName { get; init; } = string.Empty;

		/// <summary>
		/// The Entra ID application id
		/// </summary>
		public string ApplicationId { get; init; } = string.Empty;
	}
}
