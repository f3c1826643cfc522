using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages
{
	/// <summary>
	/// Request to the proxy agent to collect a set of mirivo logs
	/// </summary>
	public record CollectMIRIVOLogs : LensClientApiMessage
	{
		/// <summary>
		/// The request id to identify the response
		/// </summary>
		public Guid RequestId { get; init; } = Guid.Empty;
	}
}
