/*
 * Adds the cloud device settings service as a hosted service, so the host starts and stops it.
 */
namespace LensControlService;

using LensControlService.CloudDeviceSettings;
using Microsoft.Extensions.DependencyInjection;

public static partial class DependencyInjection
{
    public static IServiceCollection UseCloudDeviceSettings(this IServiceCollection services) => services.AddHostedService<CloudDeviceSettingsBackgroundService>();
}
