/*
 * Adds a hosted background service that listens on the event bus for device policy updates and for
 * device attach, update and enumeration events. Device events pass each device's lens device id
 * and device id to one DeviceSettingsPolicyProcessor, and policy updates pass the received policy
 * to its Process method. The processor is built after the handlers are registered, and it is given
 * the same subscription.
 */
using LensControlService.DeviceSettingsPoliciesService;
using LensControlService.Events;
using LensControlService.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Extension to call at startup. It returns the same collection so that further
        /// registrations can be chained.
        /// </summary>
        public static IServiceCollection UseDeviceSettingsPolicies(this IServiceCollection services)
        {
            services.AddHostedService<DeviceSettingsPoliciesBackgroundService>();
            return services;
        }
    }
}

namespace LensControlService.DeviceSettingsPoliciesService
{
    using LensControlService.Utilities;

    using Microsoft.Extensions.Logging;

    public sealed class DeviceSettingsPoliciesBackgroundService : EventHandlingBackgroundService
    {
        readonly DeviceSettingsPolicyProcessor deviceSettingsProcessor;

        public DeviceSettingsPoliciesBackgroundService(ILogger<DeviceSettingsPoliciesBackgroundService> logger, 
            ILoggerFactory loggerFactory, IBus eventBus, IFileSystem fileSystem) : base(logger, 
            nameof(DeviceSettingsPoliciesBackgroundService), eventBus)
        {
            this.logger = logger;

            // The four handlers are registered as blocking on the subscription inherited from the
            // base class.
            subscription
                .RegisterBlocking<DevicePolicyUpdateReceived>(HandleDevicePolicyUpdateReceived)
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);

            deviceSettingsProcessor = new(loggerFactory.CreateLogger<DeviceSettingsPolicyProcessor>(), subscription,
                fileSystem);
        }

        void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived) => deviceSettingsProcessor.Process(devicePolicyUpdateReceived.Policy);

        /// <summary>
        /// Attach and update events are handled the same way: each sends its lens device id and
        /// device id pair to AddOrUpdateDevice.
        /// </summary>
        void HandleDeviceAttached(DeviceAttached deviceAttached)
            => deviceSettingsProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);

        void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
            => deviceSettingsProcessor.AddOrUpdateDevice(deviceUpdated.Properties.LensDeviceId, deviceUpdated.Properties.DeviceId);

        void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            // An enumeration can report many devices. Each one takes the same AddOrUpdateDevice
            // path, one at a time and in list order.
            foreach(DeviceData deviceData in devicesEnumerated.DevicesProperties)
            {
                deviceSettingsProcessor.AddOrUpdateDevice(deviceData.LensDeviceId, deviceData.DeviceId);
            }
        }
    }
}
