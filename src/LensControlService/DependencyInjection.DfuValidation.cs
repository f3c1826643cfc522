/*
 * Registers the DFU validation pieces with dependency injection. Two hosted background services
 * are started and stopped with the host, and three helper interfaces are mapped to singleton
 * implementations shared by every consumer.
 */
using LensControlService.DfuValidation;
using LensControlService.Interfaces;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDfuValidation(this IServiceCollection services)
    {
        // Each registration call returns the same collection, so the chain ends by handing the
        // caller that collection for further chaining.
        return services
            .AddHostedService<DfuBatteryBackgroundService>()
            .AddHostedService<DfuAvailabilityBackgroundService>()
            .AddSingleton<IPostponeDfuManager, PostponeDfuManager>()
            .AddSingleton<IDfuAvailabilityWarningsProcessor, DfuAvailabilityWarningsProcessor>()
            .AddSingleton<ITaskHelper, TaskHelper>();
    }
}
