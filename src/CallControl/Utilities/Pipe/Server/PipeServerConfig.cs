using System.IO.Pipes;

namespace CallControl.Utilities.Pipe.Server
{
    /// <summary>
    /// Named pipe server configuration
    /// </summary>
    public sealed class PipeServerConfig()
    {
        /// <summary>
        /// Server name (required) - for logging purposes
        /// </summary>
        public required string ServerName { get; init; }

        /// <summary>
        /// Pipe name (required)
        /// </summary>
        public required string PipeName { get; init; }

        /// <summary>
        /// Mutex name (required)
        /// </summary>
        public required string MutexName { get; init; }

        /// <summary>
        /// Transmissionmode (Default: not set)
        /// </summary>
        public PipeTransmissionMode TransmissionMode { get; init; }

        /// <summary>
        /// Pipe direction (Default: InOut)
        /// </summary>
        public PipeDirection Direction { get; init; } = PipeDirection.InOut;

        /// <summary>
        /// Max instances (Default: 1)
        /// </summary>
        public int MaxInstances { get; init; } = 1;

        /// <summary>
        /// Pipe options (Default: CurrentUserOnly, Asynchronous)
        /// </summary>
        public PipeOptions Options { get; init; } = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
    }
}
