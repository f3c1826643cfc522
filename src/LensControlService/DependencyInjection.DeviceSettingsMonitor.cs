/*
 * Registers the settings monitor as a hosted service and binds the SettingsMonitoring
 * configuration section to SettingsMonitoringOptions, which that service reads in its constructor.
 */
using LensControlService.DeviceSettingsMonitor;
using LensControlService.Utilities.ConfigurationOptions;

using Microsoft.Extensions.Configuration;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDeviceSettingsMonitor(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHostedService<DeviceSettingsIntermittentMonitorService>();
        services.Configure<SettingsMonitoringOptions>(configuration.GetSection("SettingsMonitoring"));
        return services;
    }
}
