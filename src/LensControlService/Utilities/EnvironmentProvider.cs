/*
 * Resolves two environment names once, in the constructor: the application name from the host
 * environment and the lens name from the key-value database, each with a fallback. Application and
 * Lens then return them read-only.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;

namespace LensControlService.Utilities
{
    public class EnvironmentProvider : IEnvironmentProvider
    {
        public string Application => application;

        public string Lens => lens;

        private readonly string application = string.Empty;
        private readonly string lens = string.Empty;

        public EnvironmentProvider(ILogger<EnvironmentProvider> logger, IHostEnvironment hostEnvironment, IKeyValueDatabase database)
        {
            try
            {
                application = hostEnvironment.EnvironmentName;

                if (string.IsNullOrWhiteSpace(application))
                {
                    application = Environments.Production;
                }

                // A blank stored value makes Lens fall back to the application name, e.g.
                // Production when both are blank.
                lens = database.Read("LensEnvironment");

                if (string.IsNullOrWhiteSpace(lens))
                {
                    lens = application;
                }

                // Only trailing whitespace is removed; leading whitespace in the stored value is
                // kept.
                lens = lens.TrimEnd();

                logger.LogInformation("Application environment: {Application}", Application);
                logger.LogInformation("Lens environment: {Lens}", Lens);
            }
            catch (Exception ex)
            {
                // The exception is only logged, and fields not yet assigned keep their
                // empty-string defaults, e.g. a failing database read leaves Lens empty while
                // Application is already set.
                logger.LogError(ex, "Error while reading application environment");
            }
        }
    }
}
