/*
 * Builds DFU status reporters, giving each one the shared file system and its own typed logger
 * from the logger factory. Every call returns a new reporter seeded from the given device data.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.AnalyticsTelemetry.Reporters
{
    public class AnalyticsReporterFactory : IAnalyticsReporterFactory
    {
        private readonly IFileSystem secureFileSystem;
        private readonly ILoggerFactory loggerFactory;

        public AnalyticsReporterFactory(IFileSystem secureFileSystem, ILoggerFactory loggerFactory)
        {
            this.secureFileSystem = secureFileSystem;
            this.loggerFactory = loggerFactory;
        }

        public IDfuStatusReporter CreateDfuStatusReporter(DeviceData deviceData)
        {
            return new DfuStatusReporter(deviceData, secureFileSystem, loggerFactory.CreateLogger<DfuStatusReporter>());
        }
    }
}
