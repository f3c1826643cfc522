/*
 * Queues outgoing Lens Cloud messages and sends them one at a time from a background loop that
 * Start launches. Public Send methods only add to a concurrent queue, wrapping raw data in a
 * LensMessage envelope where needed. The loop peeks at the head, sends it through the device
 * client, starts telemetry forwarding, and removes the message only after a successful send, so a
 * failed message is retried after a delay and keeps its place. Failures are reported through
 * SendingMessageFailed or ReRegisterNeeded. Stop and StopAsync cancel the loop, wait for it up to
 * a timeout, and then drop whatever is still queued.
 */
using Azure;
using Microsoft.Azure.Devices.Client.Exceptions;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensMessaging.TelemetryForwarder;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;

namespace LensControlService.LensMessaging;

/// <summary>
/// Sends messages to Lens Cloud.
/// </summary>
public class LensMessageSender : IDisposable
{
    /// <summary>
    /// Set once Dispose has run, so a second Dispose call does nothing.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Triggered when Lens device client fails to send a message, explaining which message could not be send.
    /// </summary>
    public event SendingMessageFailedHandler? SendingMessageFailed;

    /// <summary>
    /// Triggered when Lens Messaging cannot send messages and a re-registration is required, otherwise it won't be able to establish connection with Lens Cloud.
    /// </summary>
    public event Action? ReRegisterNeeded;

    /// <summary>
    /// Lens Messaging is able to send Lens Cloud messages only if it's in running state.
    /// </summary>
    public bool Running
    {
        get
        {
            // The loop and both Stop methods put back the shared completed task, so this reports
            // false before Start and after the loop has ended.
            return sendingTask != Task.CompletedTask;
        }
    }

    public LensMessageSender(ILogger<LensMessageSender> logger, ILensDeviceClient lensDeviceClient, IClientContextProvider clientContextProvider, ITelemetryForwarder telemetryForwarder)
    {
        this.logger = logger;
        this.lensDeviceClient = lensDeviceClient;
        this.clientContextProvider = clientContextProvider;
        this.telemetryForwarder = telemetryForwarder;
    }

    /// <summary>
    /// Starts message sending task.
    /// </summary>
    /// <param name="cancellationToken">Parent class cancellation token.</param>
    public void Start(CancellationToken cancellationToken)
    {
        logger.LogDebug("Starting sending Lens Cloud messages");
        // The linked source is cancelled either by the parent token or by Stop, StopAsync and
        // Dispose, so any of these ends the loop.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        sendingTask = Task.Run(async () =>
        {
            logger.LogDebug("Started sending Lens Cloud messages");

            // The loop checks the linked source, but each send uses the parent token, so a Stop
            // call takes effect between sends or during the idle and retry delays.
            while (!cancellation.IsCancellationRequested)
            {
                await SendMessagesToLensCloudAsync(cancellationToken);
            }

            // Resets the task when the loop ends, which makes Running report false even when no
            // Stop call is made.
            sendingTask = Task.CompletedTask;
        });
    }

    /// <summary>
    /// Stops the message sending task.
    /// </summary>
    public void Stop()
    {
        logger.LogDebug("Stopping sending Lens Cloud messages");
        cancellation.Cancel();
        // Blocks the caller for up to the shutdown timeout; the queue is cleared even if the loop
        // is still running.
        if (sendingTask.Wait(ShutdownTimeouts.LensMessagingBackgroundService) is false)
        {
            logger.LogError("Service was not able to finish sending all messages to Lens Cloud");

        }
        sendingTask = Task.CompletedTask;
        // Any messages not yet sent are dropped at this point.
        messages.Clear();
        logger.LogDebug("Stopped sending Lens Cloud messages");
    }

    public async Task StopAsync()
    {
        logger.LogDebug("Stopping sending Lens Cloud messages");
        cancellation.Cancel();
        // Does the same as Stop without blocking a thread, racing the loop against the timeout
        // delay.
        if (await Task.WhenAny(sendingTask, Task.Delay(ShutdownTimeouts.LensMessagingBackgroundService)) != sendingTask)
        {
            logger.LogError("Service was not able to finish sending all messages to Lens Cloud");
        }
        sendingTask = Task.CompletedTask;
        messages.Clear();
        logger.LogDebug("Stopped sending Lens Cloud messages");
    }

    public void SendPrimaryDeviceInfoMessage(PrimaryDeviceInfoData data)
    {
        // Raw data is wrapped by CreateMessage with a fixed event type and no device id.
        EnqueueMessage(CreateMessage(data, "DeviceInfo.primaryDeviceInfo"));
    }

    public void SendDeviceInfoStateMessage(DeviceInfoStateData data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.deviceInfoState"));
    }

    public void SendNetworkInfoMessage(NetworkInfoData data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.networkInfo"));
    }

    public void SendDeviceInfoUpdateMessage(DeviceInfoUpdateData data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.deviceInfoUpdate"));
    }

    public void SendDeviceCallConnectionUpdateMessage(DeviceCallConnectionUpdateData data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.callConnection"));
    }

    public void SendZooEntityUpdateMessage(DeviceZooEntityUpdateData data)
    {
        EnqueueMessage(CreateMessage(data, "Zoo.entityUpdate"));
    }

    public void SendUploadArchiveMessage(UploadDiagnosticsData data, string frameId)
    {
        // Response messages are built directly so they carry the frame id of the request they
        // answer.
        EnqueueMessage(new UploadDiagnosticsResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendUploadArchiveResponse(UploadFileData data, string frameId)
    {
        EnqueueMessage(new UploadFileResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendUploadSnapshotResponse(UploadSnapshotData data, string frameId)
    {
        EnqueueMessage(new UploadSnapshotResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendInitMessage(InitData data)
    {
        EnqueueMessage(new InitMessage { Payload = data });
    }

    public void SendRebootResponseAsync(RebootResponsePayload data, string frameId)
    {
        EnqueueMessage(new RebootResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendResetResponseAsync(ResetResponsePayload data, string frameId)
    {
        EnqueueMessage(new ResetResponseMessage { FrameId = frameId, Payload = data });
    }

    public void SendDfuStatusUpdateMessage(DfuStatusUpdateMessage data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceEvent.DfuFailure"));
    }

    public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection)
    {
        await lensDeviceClient.UpdateDeviceTwinAsync(twinCollection);
    }

    /// <summary>
    /// This has no response, but we want to wait until the message is sent to report the device as unregistered
    /// </summary>
    public async Task SendUnregisterDeviceRequestAsync(string deviceId, CancellationToken cancellationToken)
    {
        // Completes only once the loop has sent this message, and throws if sending fails or the
        // token is cancelled.
        await EnqueueMessageWithSentTaskAsync(new UnregisterDeviceRequest
        {
            Payload = new UnregisterDeviceRequest.PayloadSchema { DeviceId = deviceId }
        }, cancellationToken);
    }

    public void SendPushDevicePolicyCapabilitiesRequest(Guid frameId, string deviceId, string productId)
    {
        logger.LogDebug("SendPushDevicePolicyCapabilitiesRequest frameId: {Frameid} deviceId: {DeviceId} productId: {Productid}", frameId, deviceId, productId);
        // The device id is lowercased before it is sent; the product id is sent as given.
        EnqueueMessage(new PushDevicePolicyCapabilitiesRequest
        {
            FrameId = frameId.ToString(),
            Payload = new PushDevicePolicyCapabilitiesRequest.PayloadSchema
            {
                DeviceId = deviceId.ToLower(),
                ProductId = productId
            }
        });
    }

    public void SendCallConnectionMessage(CallConnectionProcessed data)
    {
        // Unlike the DeviceInfo messages above, these messages carry the id of the device that
        // produced the data in the envelope.
        EnqueueMessage(CreateMessage(data, "DeviceInfo.callConnection", data.LensDeviceId));
    }

    public void SendCallCdrInfoMessage(CallCdrInfoProcessed data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.cdrInfo", data.LensDeviceId));
    }

    public void SendAcousticIncidentBatchMessage(AcousticIncidentEventBatch data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.AcousticIncident", data.LensDeviceId));
    }

    public void SendConversationAnalyticsBatchMessage(ConversationAnalyticsEventBatch data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.ConversationAnalytics", data.LensDeviceId));
    }

    public void SendLinkQualityBatchMessage(LinkQualityEventBatch data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.LinkQuality", data.LensDeviceId));
    }

    public void SendTwaBatchMessage(TwaEventBatch data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.AcousticAggregates", data.LensDeviceId));
    }
    public void SendFaceTrackingInfoMessage(DeviceFaceTrackingUpdated data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.FaceTracking", data.DeviceId));
    }

    public void SendC10MessageResponse(LensDeviceC10PolicyMessage originalRequest)
    {
        EnqueueMessage(new LensDeviceC10PolicyMessageResponse
        {
            FrameId = originalRequest.FrameId,
            Payload = originalRequest.Payload
        });
    }

    public void SendLensAnalyticsMessage(LensAnalyticsReport analyticsEvent)
    {
        // The report supplies its own event type, so the Lens event name is set by the caller and
        // not by this class.
        EnqueueMessage(CreateMessage(analyticsEvent.EventData, analyticsEvent.EventType, analyticsEvent.DeviceId));
        return;
    }

    public void SendSpeedTestInfo(SpeedTestPayload payload)
    {
        var message = new SpeedTestMessage
        {
            AppName = clientContextProvider.AppName,
            Payload = payload
        };

        // Serialization only for the debug log, skipped when that level is off.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            var output = JsonSerializer.Serialize(message);
            logger.LogDebug("SpeedTestMessage : {JsonMessage}", output);
        }
        EnqueueMessage(message);
    }

    public void SendRemoteSnapshotInfoMessage(RemoteSnapshotInfoData data)
    {
        EnqueueMessage(CreateMessage(data, "DeviceInfo.RemoteSnapshotInfo"));
    }

    private LensMessage CreateMessage(object data, string type, string? deviceId = null)
    {
        // The envelope nests the data as Payload.Value.EventData next to its EventType, and stamps
        // the current app name on each message.
        return new LensMessage
        {
            DeviceId = deviceId,
            AppName = clientContextProvider.AppName,
            Payload = new LensMessagePayload
            {
                Value = new LensMessagePayloadValue
                {
                    EventType = type,
                    EventData = data
                }
            }
        };
    }

    /// <summary>
    /// Adds new message to the outbox.
    /// </summary>
    /// <param name="message">Message to send.</param>
    private void EnqueueMessage(ILensMessage message)
    {
        // A null completion source means nobody waits for this message to be sent.
        messages.Enqueue((message, null));
    }

    public void ClearMessages()
    {
        messages.Clear();
    }

    private async Task EnqueueMessageWithSentTaskAsync(ILensMessage message, CancellationToken cancellationToken)
    {
        var sent = new TaskCompletionSource();
        // The registration only cancels the caller's wait; the message stays queued and can still
        // be sent. Disposing it after the await keeps a long-lived token from holding on to this
        // source.
        using (var cancellationRegistration = cancellationToken.Register(() => sent.TrySetCanceled()))
        {
            messages.Enqueue((message, sent));
            await sent.Task;
        }
    }

    /// <summary>
    /// Tries to send the next message from the outbox.
    /// </summary>
    /// <remarks>
    /// Messages that failed to send are being send when this method is ran again.
    /// </remarks>
    /// <param name="cancellationToken">Parent class cancellation token.</param>
    private async Task SendMessagesToLensCloudAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // When idle, the loop polls every 10 ms; cancelling the linked source ends the wait and
        // returns without sending.
        if (messages.IsEmpty)
        {
            try
            {
                await Task.Delay(WaitForMessagesDelay, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        ILensMessage? message = null;
        TaskCompletionSource? sent = null;

        try
        {
            // Peeking rather than dequeuing keeps the message at the head if the send throws, so
            // it is retried first and queue order is kept.
            if (messages.TryPeek(out var next))
            {
                (message, sent) = next;

                await lensDeviceClient.SendMessageAsync(message, cancellationToken);

                telemetryForwarder.BeginForwardTelemetryAsync(message, cancellationToken); //Forwarding in background to prevent issues in sending when it fails or takes too long

                // Removal happens only after a successful send; the head is still the peeked item
                // unless the queue was cleared meanwhile.
                messages.TryDequeue(out _);

                // If the parent token was cancelled during the send, the waiting caller sees a
                // cancellation even though the message went out.
                if (cancellationToken.IsCancellationRequested)
                {
                    next.Item2?.TrySetCanceled(cancellationToken);
                }
                else
                {
                    next.Item2?.TrySetResult();
                }
            }

            return;
        }
        catch (UnauthorizedException ex) when (ex.IsTransient is false)
        {
            logger.LogError(ex, "Failed to send Lens Cloud message. Re-registration needed.");
            ReRegisterNeeded?.Invoke();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logger.LogDebug("Message sending cancelled");
            sent?.TrySetCanceled(cancellationToken);
            return;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send Lens Cloud message");
            if (message is not null)
            {
                SendingMessageFailed?.Invoke(message, ex);
            }
            sent?.TrySetException(ex);
        }

        try
        {
            // A 1000 ms pause after a failure; cancellation during it is swallowed so the loop can
            // test its condition and exit.
            await Task.Delay(WaitForRetryDelay, cancellation.Token);
        }
        catch (OperationCanceledException)
        { }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposed) return;

        if (disposing)
        {
            // Cancelling stops the send loop but does not wait for it to finish, unlike Stop.
            cancellation?.Cancel();
            cancellation?.Dispose();
        }
        disposed = true;
    }

    /// <summary>
    /// Delay between evaluating if there are messages to send in the outbox.
    /// </summary>
    private const int WaitForMessagesDelay = 10;

    /// <summary>
    /// Delay between retires of sending a message, if it previously failed to send.
    /// </summary>
    private const int WaitForRetryDelay = 1000;

    private readonly ILogger<LensMessageSender> logger;
    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IClientContextProvider clientContextProvider;
    /// <summary>
    /// Each entry pairs a message with an optional source that is completed once the message has
    /// been sent.
    /// </summary>
    private readonly ConcurrentQueue<(ILensMessage Message, TaskCompletionSource? SentTask)> messages = [];
    private readonly ITelemetryForwarder telemetryForwarder;

    /// <summary>
    /// A placeholder source so Stop and Dispose can run before Start; Start replaces it with a
    /// linked one.
    /// </summary>
    private CancellationTokenSource cancellation = new();
    /// <summary>
    /// The shared completed task marks the not-running state that Running checks.
    /// </summary>
    private Task sendingTask = Task.CompletedTask;
}
