/*
 * Creates the two pipe endpoints: a GaldeviaWorkplacePipeClient and a
 * GaldeviaWorkplaceLegacyHostPipeServer, each built from the caller's logger factory.
 */
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaWorkplace;

public class GaldeviaIpcFactory : IGaldeviaIpcFactory
{
    public IGaldeviaWorkplacePipeClient CreateGaldeviaWorkplacePipeClient(ILoggerFactory loggerFactory) => new GaldeviaWorkplacePipeClient(loggerFactory);

    public IGaldeviaWorkplaceLegacyHostPipeServer CreateGaldeviaWorkplaceLegacyHostPipeServer(ILoggerFactory loggerFactory) => new GaldeviaWorkplaceLegacyHostPipeServer(loggerFactory);
}
