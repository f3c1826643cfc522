using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Response to the proxy agent with the collected set of mirivo logs
	/// </summary>
	public record MIRIVOLogsCollected : LensClientApiMessage
	{
		/// <summary>
		/// The request id from CollectMIRIVOLogs message
		/// </summary>
		public Guid RequestId { get; init; } = Guid.Empty;

		/// <summary>
		/// Base64 encoded collected log archive
		/// </summary>
		public string LogArchiveBase64 { get; init; } = string.Empty;

		/// <summary>
		/// Collection status
		/// </summary>
		public bool Status { get; init; }

		/// <summary>
		/// Collection error
		/// </summary>
		public string Error { get; init; } = string.Empty;
	}
}
