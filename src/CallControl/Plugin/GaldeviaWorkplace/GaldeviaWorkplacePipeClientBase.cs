/*
 * Runs a background read loop over a stream that a subclass supplies, and raises OnPipeConnected
 * and OnMessageReceived as the connection changes and JSON arrives. Start and Stop share
 * clientTaskLock so only one loop runs at a time, and cts carries cancellation into that loop.
 * Incoming bytes are decoded, buffered and split into complete JSON values. SendMessage writes raw
 * UTF-8 to the same stream with no delimiter, so the peer must find message boundaries by parsing
 * the JSON.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaWorkplace;

public abstract class GaldeviaWorkplacePipeClientBase : IGaldeviaWorkplacePipeClient, IDisposable
{
    public event Action<bool>? OnPipeConnected;
    public event Action<string>? OnMessageReceived;

    /// <summary>
    /// A null value means no loop is running, and Start and Stop both check this under the lock.
    /// </summary>
    private Task? clientTask;
    private CancellationTokenSource cts = new CancellationTokenSource();
    private readonly object clientTaskLock = new object();
    private readonly ILogger<GaldeviaWorkplacePipeClientBase> logger;

    public GaldeviaWorkplacePipeClientBase(ILoggerFactory lf)
    {
        logger = lf.CreateLogger<GaldeviaWorkplacePipeClientBase>();
    }

    public void Start()
    {
        lock (clientTaskLock)
        {
            if (clientTask != null)
            {
                logger.LogWarning("GaldeviaWorkplacePipeClient already started.");
                return;
            }
            // A cancelled CancellationTokenSource cannot be reset, so it is replaced here.
            // Otherwise a loop started after Stop would see cancellation at once and exit.
            if (cts.IsCancellationRequested)
            {
                cts.Dispose();
                cts = new CancellationTokenSource();
            }
            logger.LogInformation("Starting GaldeviaWorkplacePipeClient...");
            clientTask = Task.Run(ClientLoopAsync);
        }
    }
    
    public void Stop()
    {
        lock (clientTaskLock)
        {
            if (clientTask == null)
            {
                logger.LogDebug("GaldeviaWorkplacePipeClient not running, nothing to stop.");
                return;
            }

            logger.LogInformation("Stopping GaldeviaWorkplacePipeClient...");
            cts.Cancel();

            try
            {
                // Wait returns false after five seconds rather than throwing, so Stop goes on and
                // clears its state even if the loop has not finished yet.
                clientTask.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex)
            {
                logger.LogWarning(ex, "Exception while waiting for client task to complete.");
            }

            this.InvalidateStream();

            clientTask = null;
            currentStream = null;
            logger.LogInformation("GaldeviaWorkplacePipeClient stopped.");
        }
    }

    /// <summary>
    /// Shared by the loop, SendMessage and Stop. A null value tells SendMessage that there is no
    /// connection.
    /// </summary>
    private Stream? currentStream;
    public abstract Task<Stream> GetConnectedStreamAsync(CancellationToken ct);
    
    public bool SendMessage(string jsonMessage)
    {
        try
        {
            if (currentStream == null)
            {
                logger.LogWarning("Cannot send message: not connected to GaldeviaWorkplace.");
                return false;
            }


            logger.LogInformation("GALDEVIA_Workplace Lens --> Galdevia: {Message}", jsonMessage);
            var messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
            // The whole string is written in one call with no separator, and the flush pushes it
            // to the peer right away. Any write failure is logged and reported as false.
            currentStream.Write(messageBytes, 0, messageBytes.Length);
            currentStream.Flush();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending message to GaldeviaWorkplace.");
            return false;
        }
    }

    private async Task ClientLoopAsync()
    {
        // This call sits outside the try below, so an exception while connecting ends the task
        // before the disconnect event and InvalidateStream run here.
        currentStream = await GetConnectedStreamAsync(cts.Token);
        logger.LogInformation("Connected to GaldeviaWorkplace pipe server.");
        OnPipeConnected?.Invoke(true);

        try
        {
            await ReadMessagesAsync(cts.Token);

        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("Client loop cancelled.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in client loop.");
        }
        finally
        {
            this.InvalidateStream();
            currentStream = null;
        }

        OnPipeConnected?.Invoke(false);
        logger.LogInformation("Client loop exited.");
    }

    public abstract void InvalidateStream();
    
    private async Task ReadMessagesAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var messageBuilder = new StringBuilder();
        // The decoder keeps its state between reads, so a multi-byte character split across two
        // reads is decoded whole on the next pass.
        var utf8Decoder = Encoding.UTF8.GetDecoder();

        while (currentStream != null && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                var bytesRead = await currentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                
                if (bytesRead == 0)
                {
                    logger.LogInformation("GaldeviaWorkplace disconnected.");
                    break;
                }

                var chars = new char[utf8Decoder.GetCharCount(buffer, 0, bytesRead)];
                // NUL characters are stripped so that padding bytes do not reach the JSON parser.
                var chunk = new string(chars, 0, utf8Decoder.GetChars(buffer, 0, bytesRead, chars, 0)).Replace("\0", string.Empty);
                messageBuilder.Append(chunk);

                var accumulatedMessage = messageBuilder.ToString();
                
                // Try to detect complete messages (read each complete JSON value in turn)
                int messageLength;
                // For example, if the buffer holds {"a":1}{"b", the first pass returns 7 and emits
                // {"a":1}. The rest, {"b", returns -1 and stays buffered for the next read.
                while ((messageLength = GetCompleteJsonLength(accumulatedMessage)) > 0)
                {
                    var message = accumulatedMessage.Substring(0, messageLength).Trim();
                    accumulatedMessage = accumulatedMessage.Substring(messageLength);

                    logger.LogInformation("GALDEVIA_Workplace Galdevia --> Lens: {Message}", message);
                    OnMessageReceived?.Invoke(message);
                }
                
                messageBuilder.Clear().Append(accumulatedMessage);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Read operation cancelled.");
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error reading from pipe.");
                break;
            }
        }
    }

    private static int GetCompleteJsonLength(string message)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            // With isFinalBlock false, an incomplete value makes Read or TrySkip return false
            // instead of throwing.
            var reader = new Utf8JsonReader(bytes, isFinalBlock: false, state: default);
            if (reader.Read() && reader.TrySkip())
            {
                // BytesConsumed is a byte count, but Substring works in chars, so the bytes are
                // converted back to chars. Any whitespace before the value is included, which is
                // why the caller trims.
                return Encoding.UTF8.GetCharCount(bytes, 0, (int)reader.BytesConsumed);
            }
            return -1;
        }
        catch
        {
            // Malformed JSON throws here and is reported as -1, so that text stays in the buffer.
            return -1;
        }
    }

    private int disposed;
    public void Dispose()
    {
        // Only the first call sees 0 and runs Stop and disposes cts, so calling Dispose again does
        // nothing.
        if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
        {
            Stop();
            cts.Dispose();
        }
    }

}
