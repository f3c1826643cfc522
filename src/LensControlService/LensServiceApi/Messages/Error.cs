using System.Text.Json.Serialization;
using LensControlService.Utilities;
using LensControlService.Utilities.Json;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// A message indicating an issue
	/// </summary>
	public record Error : LensClientApiMessage
	{
		/// <summary>
		/// Identifies a component of the system controlling the lens on the physical machine
		/// </summary>
		public ErrorSource Source { get; init; }

		/// <summary>
		/// Gets or sets the error message of the request
		/// </summary>
		public string Message { get; init; } = string.Empty;

		/// <summary>
		/// Error numeric code
		/// </summary>

		[JsonConverter(typeof(EnumToIntConveter))]
		public ErrorCode Code { get; init; } = ErrorCode.Unknown;
	}
}
