using LensControlService.CallControl.InCallStateHandling;
using LensControlService.Events;
using LensControlService.BraroRa;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

/// <summary>
/// Provides extension methods for the <see cref="IServiceCollection"/> interface to add in-call monitoring.
/// </summary>
public static partial class DependencyInjection
{
    /// <summary>
    /// Adds events for monitoring when a call is started or stopped to the specified service collection.
    /// </summary>
    public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
    {
        // Only the hosted service is added; it starts and stops with the host.
        services.AddHostedService<InCallStateBackgroundService>();

        return services;
    }
}
