using LensControlService.CallControl.InCallStateHandling;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

/// <summary>
/// Provides extension methods for the <see cref="IServiceCollection"/> interface to add in-call monitoring.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Adds events for monitoring when a call is started or stopped to the specified service collection.
    /// </summary>
    public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
    {
        services.AddHostedService<InCallStateBackgroundService>();

        return services;
    }
}
