/*
 * Turns firmware that Windows Update delivered into a request to flash a device. The handler logs
 * the planned version change, then publishes a ScheduleDfuRequested event for the device on the
 * given subscription, with IsTimeToExecuteDfu set and the delivered version as the target. It does
 * no work of its own beyond publishing and completes synchronously.
 */
using System.Collections.Concurrent;
using LensControlService.BraroRa;
using LensControlService.Events;
using DfuExecutionType = LensControlService.LensServiceApi.Messages.DfuExecutionType;
using Microsoft.Extensions.Logging;

namespace LensControlService.WUSDfuExecution;

public interface IWUSDfuHandler
{
    Task TryScheduleDfuForDeviceAsync(ISubscription subscription, DeviceAttached device, WUSFirmwareFileMetadata metadata,
        ConcurrentDictionary<string, Setting> deviceSettingData, CancellationToken cancellationToken);
}

/// <summary>Schedules the update of a device to the firmware version that Windows Update delivered for its PID.</summary>
public class WUSDfuHandler : IWUSDfuHandler
{
    private readonly ILogger<WUSDfuHandler> logger;

    public WUSDfuHandler(ILogger<WUSDfuHandler> logger)
    {
        this.logger = logger;
    }

    public Task TryScheduleDfuForDeviceAsync(ISubscription subscription, DeviceAttached device, WUSFirmwareFileMetadata metadata,
        ConcurrentDictionary<string, Setting> deviceSettingData, CancellationToken cancellationToken)
    {
        logger.LogInformation("[{DeviceId}] Scheduling DFU from {FirmwareVersion} to {MetadataVersion} delivered by Windows Update",
            device.Properties.DeviceId, device.Properties.FirmwareVersion, metadata.Version);
        // Each call gets a fresh Id, so repeated calls for one device publish separate requests. A
        // metadata file without a version is sent as an empty firmware version.
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = device.Properties.DeviceId,
            DfuType = DfuExecutionType.SelectedFirmware,
            FirmwareVersion = metadata.Version ?? string.Empty,
            IsTimeToExecuteDfu = true,
        });
        return Task.CompletedTask;
    }
}
