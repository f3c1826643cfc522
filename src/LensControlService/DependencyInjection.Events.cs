/*
 * Wires the event bus into dependency injection.
 */
using LensControlService.Events.Implementation;
using LensControlService.Events;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Singleton, so every resolution of IBus yields the same bus instance.
    /// </summary>
    public static IServiceCollection UseEvents(this IServiceCollection services)
        => services.AddSingleton<IBus, ConcurrentBus>();
}
