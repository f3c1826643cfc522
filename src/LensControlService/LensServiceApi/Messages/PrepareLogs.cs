using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Request to the proxy agent to collect and prepare a zip file from logs of the specified directory
	/// </summary>
	public record PrepareLogs : LensClientApiMessage
	{
		/// <summary>
		/// The request id to identify the response
		/// </summary>
		public Guid RequestId { get; init; } = Guid.Empty;

		/// <summary>
		/// The directory path for which to create zip file from its containing logs
		/// </summary>
		public string DirectoryPath { get; init; } = string.Empty;
	}
}
