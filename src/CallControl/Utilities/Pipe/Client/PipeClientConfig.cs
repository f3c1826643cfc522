using System.IO.Pipes;

namespace CallControl.Utilities.Pipe.Client
{
    /// <summary>
    /// Named pipe client configuration
    /// </summary>
    public sealed class PipeClientConfig()
    {
        /// <summary>
        /// Client name (required) - for logging purposes
        /// </summary>
        public required string ClientName { get; init; }

        /// <summary>
        /// Pipe name (required)
        /// </summary>
        public required string PipeName { get; init; }

        /// <summary>
        /// Server name (Default: ".")
        /// </summary>
        public string ServerName { get; init; } = ".";

        /// <summary>
        /// Pipe direction (Default: InOut)
        /// </summary>
        public PipeDirection Direction { get; init; } = PipeDirection.InOut;

        /// <summary>
        /// Pipe options (Default: CurrentUserOnly, Asynchronous)
        /// </summary>
        public PipeOptions Options { get; init; } = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;

        /// <summary>
        /// Reconnection delay (Default: no reconnection)
        /// </summary>
        public int? ReconnectionDelayMilliseconds { get; init; }
    }
}
