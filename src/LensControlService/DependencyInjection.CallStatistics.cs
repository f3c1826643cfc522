/*
 * Adds the call statistics event handler as a hosted service that the host starts and stops.
 */
using Microsoft.Extensions.DependencyInjection;
using CallStatistics = LensControlService.CallControl.CallStatistics.CallStatisticsBackgroundService;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseCallStatistics(this IServiceCollection services)
        => services.AddHostedService<CallStatistics>();
}
