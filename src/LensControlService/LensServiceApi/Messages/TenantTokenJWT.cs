using System.Text.Json.Serialization;
using LensControlService.Utilities.Json;
using Destructurama.Attributed;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Information needed to register a tenant token and JWT
	/// </summary>
	public record TenantTokenJWT : LensClientApiMessage
	{
		/// <summary>
		/// The JSON Web Token
		/// </summary>
		[LogMasked(Text = "******", ShowFirst = 20)]
		public string JWT { get; init; } = string.Empty;

		/// <summary>
		/// The Entra ID application's token for the tenant
		/// </summary>
		[LogMasked(Text = "***", ShowFirst = 3)]
		public string TenantToken { get; init; } = string.Empty;

		/// <summary>
		/// Message from clientapi describing issues
		/// </summary>
		public string ErrorMessage { get; init; }
	}
}
