/*
 * Opens and caches a client connection to a local named pipe whose name is the fixed prefix
 * followed by Environment.UserName. GetConnectedStreamAsync connects on first use and hands back
 * the same stream on later calls; InvalidateStream disposes it so the next call builds and
 * connects a new one.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    /// <summary>
    /// Named pipe client that connects to Galdevia Workplace's named pipe server for call operations.
    /// </summary>
    public class GaldeviaWorkplacePipeClient : GaldeviaWorkplacePipeClientBase
    {
        private const string GaldeviaPipeNamePrefix = @"GaldeviaCSDK-";
        private readonly string pipeName;

        private NamedPipeClientStream? pipeClient;
        readonly ILogger<GaldeviaWorkplacePipeClient> logger;

        public GaldeviaWorkplacePipeClient(ILoggerFactory lf) : base(lf)
        {
            logger = lf.CreateLogger<GaldeviaWorkplacePipeClient>();
            var userName = System.Environment.UserName;

            // The name depends on the user running this process, and CurrentUserOnly below also
            // restricts the connection to a server pipe owned by that same user.
            pipeName = GaldeviaPipeNamePrefix + userName;
            logger.LogInformation("GaldeviaWorkplacePipeClient initialized with pipe name: {PipeName}", pipeName);
        }

        public override async Task<Stream> GetConnectedStreamAsync(CancellationToken ct)
        {
            // Once created, the stream is returned as is until InvalidateStream clears it;
            // ConnectAsync with only a token waits until the server pipe exists or the token is
            // cancelled.
            if (pipeClient == null)
            {
                logger.LogInformation("Attempting to connect to GaldeviaWorkplace pipe server: {PipeName}", pipeName);
                pipeClient = new NamedPipeClientStream(
                   ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                await pipeClient.ConnectAsync(ct);
            }
            return pipeClient;
        }

        public override void InvalidateStream()
        {
            pipeClient?.Dispose();
            pipeClient = null;
        }
    }
}
