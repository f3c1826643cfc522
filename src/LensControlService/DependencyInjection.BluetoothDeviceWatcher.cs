/*
 * Registers the Bluetooth device watcher's services in the container, all as singletons, so the
 * listener, interop wrapper and ETW logger each have one shared instance. It also adds the
 * background service as a hosted service that the host starts and stops.
 */
using LensControlService.BluetoothDeviceWatcher;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces;
using LensControlService.Utilities.Database;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseBluetoothDeviceWatcher(this IServiceCollection services)
    {
        // Returns the same collection so further registrations can be chained.
        return services.
            AddSingleton<IFilterDriverNotificationListener, FilterDriverNotificationListener>().
            AddSingleton<IEtlLogger, QuavoDorEtlLogger>().
            AddSingleton<IInterop, Interop>().
            AddSingleton<IOverlappedWrapper, OverlappedWrapper>().
            AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>().
            AddSingleton<IWindowsRegistryTool, WindowsRegistryTool>().
            AddSingleton<ILowerFiltersSettingWatchdog, LowerFiltersSettingWatchdog>().
            AddHostedService<BluetoothDeviceWatcher.BluetoothDeviceWatcherBackgroundService>();
    }
}
