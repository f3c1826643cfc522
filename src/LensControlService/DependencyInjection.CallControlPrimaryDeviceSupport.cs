/*
 * Registers the repository as a singleton and adds the background service as a hosted service, so
 * both share one repository instance.
 */
using LensControlService.CallControl.PrimaryDevice;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseCallControlPrimaryDeviceSupport(this IServiceCollection services)
    {
        return services.AddSingleton<IPrimaryDeviceRepository, PrimaryDeviceRepository>()
            .AddHostedService<PrimaryDeviceBackgroundService>();
    }
}
