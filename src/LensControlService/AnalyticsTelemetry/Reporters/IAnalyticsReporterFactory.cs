/*
 * Creates a DFU status reporter seeded from one device's data.
 */
using LensControlService.Utilities;

namespace LensControlService.AnalyticsTelemetry.Reporters
{
    public interface IAnalyticsReporterFactory
    {
        IDfuStatusReporter CreateDfuStatusReporter(DeviceData deviceData);
    }
}
