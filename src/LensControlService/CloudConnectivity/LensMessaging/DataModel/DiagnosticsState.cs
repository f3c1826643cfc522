/*
 * Message shapes for upload replies and remote snapshot details. Each upload response pairs fixed
 * Name and Type defaults with a payload that holds a status code and a data string. FrameId has no
 * default, so it stays null unless it is set when the message is built.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record UploadFileData
    {
        public int StatusCode { get; init; }
        public string Data { get; init; }
    }

    public class UploadFileResponseMessage : ILensMessage
    {
        public string Name { get; init; } = "UPLOAD_FILE";
        public string FrameId { get; init; }
        public string Type { get; init; } = "response";
        public UploadFileData Payload { get; init; }
    }

    public record UploadDiagnosticsData
    {
        public int StatusCode { get; init; }
        public string Data { get; init; }
    }

    public record UploadDiagnosticsResponseMessage : ILensMessage
    {
        public string Name { get; init; } = "UPLOAD_DIAGNOSTICS";
        public string FrameId { get; init; }
        public string Type { get; init; } = "response";
        public UploadDiagnosticsData Payload { get; init; }
    }

    public record RemoteSnapshotInfoData
    {
        public string DeviceId { get; init; }
        /// <summary>
        /// Start and end times are kept as plain strings, so no time format is checked here.
        /// </summary>
        public string StartTime { get; init; }
        public string EndTime { get; init; }
        public SnapshotEvent SnapshotEvent { get; init; }
        public string RequestFrameId { get; init; }
    }
}
