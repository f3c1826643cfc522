/*
 * Keeps cloud telemetry settings in step for the desktop application. Registration-complete and
 * registration-terminated events start and stop the shared LensMessageSender. Each telemetry
 * update request is checked against the key-value database, wrapped in a nested Zoo entity update
 * and sent through that sender. All three handlers are registered as blocking on the event bus
 * subscription in the constructor.
 */
using System;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

public sealed class TelemetryZooEntityUpdateService : Events.EventHandlingBackgroundService
{
    private readonly LensMessageSender lensMessageSender;
    private readonly IKeyValueDatabase keyDatabase;

    public TelemetryZooEntityUpdateService(ILogger<TelemetryZooEntityUpdateService> logger, IBus eventBus, LensMessageSender lensMessageSender, IKeyValueDatabase keyDatabase) :
        base(logger, "TelemetryZooEntityUpdateService", eventBus)
    {
        this.logger = logger;
        this.lensMessageSender = lensMessageSender;
        this.keyDatabase = keyDatabase;

        subscription
            .RegisterBlocking<TelemetryZooEntityUpdateRequested>(HandleTelemetryZooEntityUpdate)
            .RegisterBlocking<LensCloudRegistrationComplete>(HandleLensCloudRegistrationComplete)
            .RegisterBlocking<LensCloudRegistrationTerminated>(HandleLensCloudRegistrationTerminated);
    }

    private void HandleLensCloudRegistrationComplete(LensCloudRegistrationComplete evt)
    {
        // The sender is started with the base class's graceful-shutdown token rather than a token
        // from the event.
        lensMessageSender.Start(gracefulShutdownToken);
    }

    private void HandleLensCloudRegistrationTerminated(LensCloudRegistrationTerminated registrationTerminated)
    {
        lensMessageSender.Stop();
    }

    private void HandleTelemetryZooEntityUpdate(TelemetryZooEntityUpdateRequested update)
    {
        try
        {
            // This service only forwards Zoo entity updates for the Lens Desktop application.
            if (!ApplicationInfoProvider.IsLensDesktopApplication(update.DeviceId, keyDatabase))
            {
                return;
            }

            SendZooEntityUpdate(update);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error sending Zoo entity update for telemetry settings");
        }
    }

    private void SendZooEntityUpdate(TelemetryZooEntityUpdateRequested update)
    {
        // ReportsEnabled is a nullable bool exposed as a mutable, readable property limited to the
        // options "true" and "false". A null value is passed through as is.
        BaseBoolProperty reportsEnabled = new()
        {
            Data = new PropertyData<bool?>()
            {
                Value = update.ReportsEnabled,
                Mutable = true,
                Readable = true,
                Constraints = new ConstraintsData()
                {
                    Options = ["true", "false"]
                }
            }
        };

        // ReportsServer carries an empty options list, so no fixed choices are listed for the
        // server value.
        BaseStringProperty reportsServer = new()
        {
            Data = new PropertyData<string>()
            {
                Value = update.ReportsServer,
                Mutable = true,
                Readable = true,
                Constraints = new ConstraintsData()
                {
                    Options = Array.Empty<string>()
                }
            }
        };

        // Both properties are grouped into one management schema, so a single message carries both
        // settings.
        ManagementSchema managementSchema = new()
        {
            ReportsEnabled = reportsEnabled,
            ReportsServer = reportsServer
        };

        DeviceZooEntityUpdateData entityUpdateData = new()
        {
            EntityId = update.DeviceId.ToLower(),
            Data = new()
            {
                Com = new()
                {
                    Valnenex = new()
                    {
                        ManagementSchema = managementSchema
                    }
                }
            }
        };

        logger.LogInformation("Sending zoo entity update with telemetry settings for device: {DeviceId}", update.DeviceId);

        lensMessageSender.SendZooEntityUpdateMessage(entityUpdateData);
    }
}
