/*
 * Registers MtrBackgroundService as a hosted service, so the generic host starts and stops it with
 * the application; returns the same collection for chaining.
 */
using LensControlService.Mtr;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseMtr(this IServiceCollection services)
    {
        return services.AddHostedService<MtrBackgroundService>();
    }
}
