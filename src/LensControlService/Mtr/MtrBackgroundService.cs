/*
 * Connects to the MTR named pipe as a client, registers and subscribes, then turns app-state
 * messages into published call-status events. InitializeAsync transfers secrets and then starts
 * CommunicateWithMtrAsync as a tracked task. That loop opens the pipe into the shared clientStream
 * field, which the send and read helpers all use. Requests go out as JSON. Replies are read in
 * message mode until each message is complete, then deserialized. Register must come before
 * Subscribe, whose reply gives the initial state, and then HandleMessagesAsync reads updates until
 * shutdown or pipe loss. Failed attempts back off exponentially, and the loop gives up once the
 * interval passes ten minutes.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;

namespace LensControlService.Mtr;

public sealed class MtrBackgroundService : EventProducingBackgroundService, IDisposable
{
    /// <summary>
    /// The lowercase names, "connected" and "stopped", become the CallStatus text of the published
    /// events.
    /// </summary>
    private enum CallStatus
    {
        Connected,
        Stopped
    }

    private bool isDisposed;
    /// <summary>
    /// Read chunk size in bytes; longer messages arrive over several reads.
    /// </summary>
    private const int BufferSize = 1024;

    private readonly IProtectedStorage protectedStorage;
    private readonly MtrOptions mtrOptions;
    private readonly string apiId = string.Empty;
    /// <summary>
    /// Parameter name that marks an update message as an app-state change; updates with other names
    /// are ignored.
    /// </summary>
    private readonly string mtrAppState = "appState";
    /// <summary>
    /// App state that means no call; it is also the fallback when no state is present, so a missing
    /// state reports stopped.
    /// </summary>
    private readonly string mtrIdleState = "Idle";

    /// <summary>
    /// Shared by the send and read helpers; it starts as an unconnected client so it is non-null
    /// before the first connect, and it is replaced on every attempt.
    /// </summary>
    private NamedPipeClientStream clientStream = new("None");
    /// <summary>
    /// Used both as the connect timeout and as the delay between attempts; it doubles after each
    /// pass and drops back to one second when an open pipe closes.
    /// </summary>
    private TimeSpan retryInterval = TimeSpan.FromSeconds(1);

    public MtrBackgroundService(Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<MtrBackgroundService> logger, IBus eventBus, IProtectedStorage protectedStorage)
        : base(logger, nameof(MtrBackgroundService), eventBus)
    {
        this.protectedStorage = protectedStorage;
        //Load all settings
        mtrOptions = new();
        // Binds the Mtr configuration section, including the pipe name, onto the options.
        configuration.GetSection("Mtr").Bind(mtrOptions);
        // A fresh identifier for each service instance, sent as the Id of both Register and
        // Subscribe.
        apiId = Guid.NewGuid().ToString();
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls close the stream only once; base disposal still
        // runs every time.
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                clientStream?.Close();
                clientStream?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Secrets are transferred before the pipe loop starts; the loop is tracked rather than
        // awaited, so initialization returns while it runs.
        await protectedStorage.TransferSecretsAsync(gracefulShutdownToken);

        _ = tasksTracker.Add(CommunicateWithMtrAsync());
    }

    private async Task CommunicateWithMtrAsync()
    {
        while (!gracefulShutdownToken.IsCancellationRequested)
        {
            //The connection cannot be opened after MTR has started running - the MTR-server on the other side of the named-pipe
            //trusts that the first connection is always the mtr console clientstream.
            //If a few consecutive reconnects have been attempted with no success, it can be safely assumed that MTR is not running on this machine
            //and LensControlService should exit.
            if (retryInterval > TimeSpan.FromMinutes(10))
            {
                logger.LogInformation("Tried to connect to MTR multiple times - MTR is not running on this machine, exiting");
                return;
            }

            try
            {
                // An empty pipe name ends the loop for good, with no retry.
                if (string.IsNullOrEmpty(mtrOptions.PipeName))
                {
                    logger.LogWarning("MTR pipe name is not configured, exiting");
                    break;
                }

                // The using declaration disposes this pipe when the try block ends, whether it
                // succeeds or throws.
                using var pipe = new NamedPipeClientStream(".", mtrOptions.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                clientStream = pipe;
                logger.LogInformation("Connecting to MTR on {MtroptionsPipename} pipe", mtrOptions.PipeName);
                // The timeout in milliseconds follows the interval: 1000 on the first attempt,
                // 2000 on the second; if it expires, a TimeoutException is thrown.
                await clientStream.ConnectAsync((int)retryInterval.TotalMilliseconds, gracefulShutdownToken);
                // Message mode lets the readers use IsMessageComplete to find where each MTR
                // message ends.
                clientStream.ReadMode = PipeTransmissionMode.Message;
                logger.LogInformation("Connected to MTR on {MtroptionsPipename} pipe", mtrOptions.PipeName);
                // HandleMessagesAsync returns only on shutdown; otherwise a dropped pipe escapes
                // as EndOfStreamException.
                await RegisterAsync();
                await SubscribeAsync();
                await HandleMessagesAsync();
            }
            catch (TimeoutException)
            {
                logger.LogDebug("Could not connect to MTR on {MtroptionsPipename} pipe, retrying in {Retryinterval}", mtrOptions.PipeName, retryInterval);
            }
            catch (EndOfStreamException)
            {
                //The connection to MTR over named pipe has been dropped - meaning that MTR has restarted. When this happens, the MtrBackgroundTask should be restarted, so the first connection over named-pipe is the console client.
                retryInterval = TimeSpan.FromSeconds(1);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unparsable registration reply, is logged and the
                // loop retries with backoff.
                logger.LogDebug(ex, "Failed while communicating with MTR on {MtroptionsPipename} pipe", mtrOptions.PipeName);
            }
            // Cancellation ends the loop here, before any delay or backoff.
            if (gracefulShutdownToken.IsCancellationRequested)
            {
                return;
            }
            //Exponential backoff - handles the case where MTR is not running (or compatible with MTR API) on this machine and we don't want to periodically check for MTR availability for a long time.
            try
            {
                await Task.Delay(retryInterval, gracefulShutdownToken);
            }
            catch
            {
                // A delay that ends for any reason other than shutdown is ignored, and the
                // interval still doubles.
                if (gracefulShutdownToken.IsCancellationRequested)
                {
                    break;
                }
            }
            // Example: the intervals run 1, 2, 4 and so on up to 512 seconds; after the 512-second
            // pass the interval becomes 1024 seconds, which is over ten minutes, so ten attempts
            // are made before the loop exits.
            retryInterval *= 2;
        }
    }

    private async Task RegisterAsync()
    {
        await SendMessageToMtrAsync(new MessageToMtr() { Id = apiId, Request = RequestOperations.Register, Parameters = new Mtr.Parameters { Name = "LensControlService", Version = 0 } });

        // The reply is read and discarded; only a read or parse failure stops registration.
        _ = await GetMessageFromMtrAsync();
        logger.LogDebug("Registration with MTR succeeded");
    }

    private async Task SubscribeAsync()
    {
        await SendMessageToMtrAsync(new MessageToMtr() { Id = apiId, Request = RequestOperations.Subscribe });

        var response = await GetMessageFromMtrAsync() ?? throw new Exception("Subscribing to MTR failed");
        logger.LogDebug("Subscribing to MTR succeeded");
        // The Subscribe reply carries the current state, so a status event is published before any
        // update arrives.
        CheckCallStatus(response);
    }

    private async Task HandleMessagesAsync()
    {
        logger.LogInformation("Start listening to MTR messages");
        // Only EndOfStreamException ends this loop early; parse errors and other failures are
        // logged and the next message is read.
        while (!gracefulShutdownToken.IsCancellationRequested)
        {
            try
            {
                CheckForCallStatusUpdate(await GetUpdateMessageFromMtrAsync());
            }
            catch (OperationCanceledException)
            {
                //Do nothing
            }
            catch (EndOfStreamException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed while handling MTR message");
            }
        }
    }

    private async Task SendMessageToMtrAsync(MessageToMtr request)
    {
        // Each request is written in a single write call as UTF-8 JSON bytes, with no length
        // prefix or delimiter.
        string rawMessage = JsonSerializer.Serialize(request, DefaultJsonOptions.Serialize);
        byte[] rawMessageBytes = Encoding.UTF8.GetBytes(rawMessage);
        await clientStream.WriteAsync(rawMessageBytes, 0, rawMessageBytes.Length, gracefulShutdownToken);
    }

    private async Task<MessageFromMtr?> GetMessageFromMtrAsync()
    {
        byte[] buffer = new byte[BufferSize];
        StringBuilder messageData = new();
        // One decoder covers every chunk, so a multi-byte UTF-8 character split at a 1024-byte
        // boundary still decodes correctly; its leftover bytes wait for the next read.
        Decoder decoder = Encoding.UTF8.GetDecoder();

        //Mtr messages can be larger than pipe MTU, so incomplete messages should be read until they are complete
        do
        {
            int readSize = await clientStream.ReadAsync(buffer, 0, buffer.Length, gracefulShutdownToken);
            // A zero-byte read means the other side closed the pipe; the exception reaches the
            // connect loop, which resets the backoff.
            if (readSize == 0)
            {
                //The connection to MTR over named pipe has been dropped
                throw new EndOfStreamException();
            }
            char[] chars = new char[decoder.GetCharCount(buffer, 0, readSize)];
            _ = messageData.Append(chars, 0, decoder.GetChars(buffer, 0, readSize, chars, 0));
        } while (!clientStream.IsMessageComplete);

        string messageString = messageData.ToString();
        logger.LogTrace("Got message from MTR: {Messagestring}", messageString);
        // Returns a parsed message or throws; a JSON null literal also throws here.
        return JsonSerializer.Deserialize<MessageFromMtr>(messageString, DefaultJsonOptions.Deserialize) ?? throw new Exception("Could not parse MTR message");
    }

    private void CheckCallStatus(MessageFromMtr? response)
    {
        // A break anywhere in the chain falls back to Idle, which gives stopped.
        var appState = response?.Response?.Data?.CurrentState?.Status?.AppState?.ToString() ?? mtrIdleState;

        logger.LogInformation("MTR app state received: {Appstate}", appState);
        // Example: Idle publishes stopped, and any other app state publishes connected.
        subscription.Publish(new DeviceCallConnectionStatusChanged() { CallStatus = appState == mtrIdleState ? CallStatus.Stopped.ToString().ToLower() : CallStatus.Connected.ToString().ToLower(), Source = "Microsoft Teams Rooms" });
    }

    private void CheckForCallStatusUpdate(global::Mtr.MtrUpdateMessage? message)
    {
        // Updates with no parameters, or for other names, produce no event.
        if (message?.Parameters == null || message?.Parameters.Name != mtrAppState)
        {
            return;
        }

        // A missing NewValue counts as Idle.
        var appState = message?.Parameters?.NewValue?.ToString() ?? mtrIdleState;

        logger.LogInformation("MTR app state received: {Appstate}", appState);
        subscription.Publish(new DeviceCallConnectionStatusChanged() { CallStatus = appState == mtrIdleState ? CallStatus.Stopped.ToString().ToLower() : CallStatus.Connected.ToString().ToLower(), Source = "Microsoft Teams Rooms" });
    }

    /// <summary>
    /// The same chunked read loop as GetMessageFromMtrAsync, but the result is parsed as an update
    /// message.
    /// </summary>
    private async Task<global::Mtr.MtrUpdateMessage?> GetUpdateMessageFromMtrAsync()
    {
        byte[] buffer = new byte[BufferSize];
        StringBuilder messageData = new();
        Decoder decoder = Encoding.UTF8.GetDecoder();

        //Mtr messages can be larger than pipe MTU, so incomplete messages should be read until they are complete
        do
        {
            int readSize = await clientStream.ReadAsync(buffer, 0, buffer.Length, gracefulShutdownToken);
            if (readSize == 0)
            {
                //The connection to MTR over named pipe has been dropped
                throw new EndOfStreamException();
            }
            char[] chars = new char[decoder.GetCharCount(buffer, 0, readSize)];
            _ = messageData.Append(chars, 0, decoder.GetChars(buffer, 0, readSize, chars, 0));
        } while (!clientStream.IsMessageComplete);

        string messageString = messageData.ToString();
        logger.LogTrace("Got update message from MTR: {Messagestring}", messageString);
        return JsonSerializer.Deserialize<global::Mtr.MtrUpdateMessage>(messageString, DefaultJsonOptions.Deserialize) ?? throw new Exception("Could not parse MTR message");
    }
}
