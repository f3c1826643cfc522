/*
 * Abstracts creating the Galdevia Workplace pipe client and legacy-host pipe server, each built
 * from an ILoggerFactory.
 */
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaWorkplace;

public interface IGaldeviaIpcFactory
{
  IGaldeviaWorkplacePipeClient CreateGaldeviaWorkplacePipeClient(ILoggerFactory loggerFactory);
  IGaldeviaWorkplaceLegacyHostPipeServer CreateGaldeviaWorkplaceLegacyHostPipeServer(ILoggerFactory loggerFactory);
}
