using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Response to the proxy agent with the collected and zipped logs file path
	/// </summary>
	public record LogsPrepared : LensClientApiMessage
	{
		/// <summary>
		/// The request id from PrepareLogs message
		/// </summary>
		public Guid RequestId { get; init; } = Guid.Empty;

		/// <summary>
		/// The file path for the collected logs zip file
		/// </summary>
		public string FilePath { get; init; } = string.Empty;

		/// <summary>
		/// The error message to be returned if log preparation fails
		/// </summary>
		public string Error { get; init; } = string.Empty;
	}
}
