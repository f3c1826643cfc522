using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using Destructurama.Attributed;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Information needed to hook up the proxy agent to a tenant and get the user_name
	/// </summary>
	public record RegisterEndUserApplication : LensClientApiMessage
	{
		/// <summary>
		/// The Entra ID tenant
		/// </summary>
		public string TenantId { get; init; } = string.Empty;

		/// <summary>
		/// The JSON Web Token
		/// </summary>
		[LogMasked(Text = "******", ShowFirst = 20)]
		public string JWT { get; init; } = string.Empty;

		/// <summary>
		/// The build number of the proxy agent
		/// </summary>
		public string ProxyAgentVersion { get; init; } = string.Empty;

		/// <summary>
		/// The Entra ID user subject
		/// </summary>
		public string UserSubject { get; init; } = string.Empty;

		/// <summary>
		/// The Entra ID application id
		/// </summary>
		public string ApplicationId { get; init; } = string.Empty;
	}
}
