/*
 * Registers the reporter factory as one shared instance, and registers the telemetry service as a
 * hosted service so the host runs it with the application.
 */
using LensControlService.AnalyticsTelemetry;
using LensControlService.AnalyticsTelemetry.Reporters;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseAnalyticsTelemetry(this IServiceCollection services)
        {
            return services.AddSingleton<IAnalyticsReporterFactory, AnalyticsReporterFactory>()
                .AddHostedService<AnalyticsTelemetryService>();
        }
    }
}
