/*
 * Answers each DeviceSettingsMetadataRead event from the bus by publishing a
 * DeviceSettingsRequested event for the same device.
 */
namespace LensControlService.CloudDeviceSettings;

using LensControlService.Events;
using Microsoft.Extensions.Logging;

internal sealed class CloudDeviceSettingsBackgroundService : EventHandlingBackgroundService
{
    public CloudDeviceSettingsBackgroundService(ILogger<CloudDeviceSettingsBackgroundService> logger, IBus eventBus) : base(logger, nameof(CloudDeviceSettingsBackgroundService), eventBus)
    {
        // Subscribing in the constructor sets the handler up as soon as the service is built.
        this.subscription.RegisterBlocking<DeviceSettingsMetadataRead>(this.HandleDeviceSettingsMetadataRead);
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead deviceSettingsMetadataRead)
    {
        // Only DeviceId is copied into the request.
        this.subscription.Publish(new DeviceSettingsRequested
        {
            DeviceId = deviceSettingsMetadataRead.DeviceId
        });
    }
}
