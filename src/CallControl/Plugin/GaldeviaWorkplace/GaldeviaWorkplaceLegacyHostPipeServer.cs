/*
 * Supplies the server end of a fixed-name local pipe to the base class's accept-and-read loop.
 * GetConnectedStreamAsync creates the pipe on first use and waits until a client attaches;
 * InvalidateStream disposes it so the next wait starts on a new pipe instance. The pipe is byte
 * mode, both directions, asynchronous, and open only to the current user.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    /// <summary>
    /// per the readme - actually a server 
    /// </summary>
    public class GaldeviaWorkplaceLegacyHostPipeServer : GaldeviaWorkplaceLegacyHostServerBase
    {
        private const string LegacyHostPipeName = "lens_cc_app_galdevia_workplace_pipe";
        private const PipeDirection ServerPipeDirection = PipeDirection.InOut;
        private static readonly PipeOptions ServerPipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
        /// <summary>
        /// Only one instance of this pipe name may exist at a time, so creating another while this
        /// one is open fails.
        /// </summary>
        private const int MaxServerInstances = 1;

        private NamedPipeServerStream? pipeServer;

        readonly ILogger<GaldeviaWorkplaceLegacyHostPipeServer> logger;

        public GaldeviaWorkplaceLegacyHostPipeServer(ILoggerFactory lf) : base(lf) => logger = lf.CreateLogger<GaldeviaWorkplaceLegacyHostPipeServer>();

        /// <summary>
        /// Gets a connected NamedPipeServerStream for communication with the legacy client.
        /// </summary>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Connected stream</returns>
        public override async Task<Stream> GetConnectedStreamAsync(CancellationToken ct)
        {
            if (pipeServer == null)
            {
                pipeServer = new NamedPipeServerStream(
                    LegacyHostPipeName,
                    ServerPipeDirection,
                    MaxServerInstances,
                    PipeTransmissionMode.Byte,
                    ServerPipeOptions);
            }

            // An already connected pipe is returned at once; otherwise this waits for a client or
            // throws OperationCanceledException when the token is cancelled.
            if (!pipeServer.IsConnected)
                await pipeServer.WaitForConnectionAsync(ct);

            return pipeServer;
        }

        /// <summary>
        /// Clearing the field makes the next GetConnectedStreamAsync create a fresh pipe.
        /// </summary>
        public override void InvalidateStream()
        {
            pipeServer?.Dispose();
            pipeServer = null;
        }
    }
}
