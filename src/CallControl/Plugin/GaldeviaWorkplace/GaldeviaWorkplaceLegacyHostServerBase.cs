/*
 * Runs a background loop that takes one connection at a time from a subclass-supplied stream,
 * splits the incoming UTF-8 text into top-level JSON values and raises OnMessageReceived for each
 * that parses, while SendMessage writes back on whichever stream is connected. Subclasses provide
 * GetConnectedStreamAsync, which must wait until a peer attaches, and InvalidateStream, called
 * after each session and on Stop.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    /// <summary>
    /// Base implementation of IGaldeviaWorkplaceLegacyHostPipeServer, implementing common logic for managing the named pipe server and handling messages.
    /// </summary>
    public abstract class GaldeviaWorkplaceLegacyHostServerBase : IGaldeviaWorkplaceLegacyHostPipeServer, IDisposable
    {
        readonly ILogger<GaldeviaWorkplaceLegacyHostServerBase> logger;

        /// <summary>
        /// Not readonly because Start replaces it after a Stop has cancelled it.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();
        Task? serverTask;
        readonly object serverTaskLock = new object();

        /// <summary>
        /// Set by the loop task and read by SendMessage on other threads; null means no peer is
        /// connected.
        /// </summary>
        volatile Stream? currentStream;
        int disposed = 0;

        public event Action<string>? OnMessageReceived;

        public GaldeviaWorkplaceLegacyHostServerBase(ILoggerFactory lf) => logger = lf.CreateLogger<GaldeviaWorkplaceLegacyHostServerBase>();

        public void Start()
        {
            lock (serverTaskLock)
            {
                // A non-null task means the loop is running, so a second Start does nothing.
                if (serverTask != null)
                {
                    logger.LogWarning("GaldeviaWorkplaceLegacyHostPipeServer already started.");
                    return;
                }

                // Recreate CTS if it was cancelled
                if (cts.IsCancellationRequested)
                {
                    cts.Dispose();
                    cts = new CancellationTokenSource();
                }

                logger.LogInformation("Starting GaldeviaWorkplaceLegacyHostPipeServer...");
                serverTask = Task.Run(ServerLoopAsync);
            }
        }

        public void Stop()
        {
            lock (serverTaskLock)
            {
                if (serverTask == null)
                {
                    logger.LogDebug("GaldeviaWorkplaceLegacyHostPipeServer not running, nothing to stop.");
                    return;
                }

                logger.LogInformation("Stopping GaldeviaWorkplaceLegacyHostPipeServer...");
                // Cancelling wakes the loop from its wait for a connection or a pending read.
                cts.Cancel();

                // Wait for the server task to complete
                try
                {
                    // Waits at most five seconds; the boolean result is ignored, so Stop proceeds
                    // either way.
                    serverTask.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException ex)
                {
                    logger.LogWarning(ex, "Exception while waiting for server task to complete.");
                }

                InvalidateStream(); // Dispose or invalidate streams

                currentStream = null;
                serverTask = null;
                logger.LogInformation("GaldeviaWorkplaceLegacyHostPipeServer stopped.");
            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes with no length prefix or separator, so the peer must find
        /// boundaries from the JSON itself, as ReadMessagesAsync does here. Returns false instead
        /// of throwing when no peer is connected or the write fails.
        /// </summary>
        public bool SendMessage(string jsonMessage)
        {
            try
            {
                if (currentStream == null)
                {
                    logger.LogWarning("Cannot send message: LegacyHost not connected.");
                    return false;
                }

                byte[] messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
                currentStream.Write(messageBytes, 0, messageBytes.Length);
                currentStream.Flush();

                logger.LogDebug("Sent message to LegacyHost: {Message}", jsonMessage);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error sending message to LegacyHost.");
                return false;
            }
        }

        private async Task ServerLoopAsync()
        {
            // Each pass serves one connection: wait, read until the peer leaves or an error
            // occurs, then invalidate so the next pass waits on a new stream.
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    logger.LogInformation("Waiting for LegacyHost connection...");
                    Stream connectedStream = await GetConnectedStreamAsync(cts.Token);
                    currentStream = connectedStream;
                    logger.LogInformation("LegacyHost connected.");

                    try
                    {
                        // Read messages from LegacyHost
                        await ReadMessagesAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.LogInformation("Reading messages from server pipe canceled.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error in reading server messages.");
                    }
                    finally
                    {
                        // Runs after every session, so SendMessage stops using a closed stream.
                        InvalidateStream();
                        currentStream = null;
                    }
                }

                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop; other errors are logged and the loop waits for a
                    // new connection.
                    logger.LogInformation("Server loop cancelled.");
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error in server loop.");
                }
            }

            logger.LogInformation("Server loop exited.");
        }

        public abstract Task<Stream> GetConnectedStreamAsync(CancellationToken ct);
        public abstract void InvalidateStream();

        private async Task ReadMessagesAsync(CancellationToken cancellationToken)
        {
            // Text is rebuilt across reads, since one read can end inside a message.
            byte[] buffer = new byte[4096];
            StringBuilder messageBuilder = new StringBuilder();
            // The decoder keeps a UTF-8 sequence split across two reads and completes it on the
            // next GetChars call.
            Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

            while (currentStream != null && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    int bytesRead = await currentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    // Zero bytes means the peer closed its end.
                    if (bytesRead == 0)
                    {
                        // Client disconnected
                        logger.LogInformation("LegacyHost disconnected.");
                        break;
                    }

                    // Append received data
                    char[] chars = new char[utf8Decoder.GetCharCount(buffer, 0, bytesRead)];
                    // Null characters are removed before buffering, so they never reach the JSON
                    // reader.
                    string data = new string(chars, 0, utf8Decoder.GetChars(buffer, 0, bytesRead, chars, 0)).Replace("\0", string.Empty);
                    messageBuilder.Append(data);

                    // Process complete JSON messages
                    string accumulatedMessage = messageBuilder.ToString();

                    int messageLength;
                    // For buffered text {"a":1}{"b" the first length is 7, so {"a":1} is
                    // dispatched; {"b" is incomplete, gives -1, and waits for more data.
                    while ((messageLength = GetFirstJsonMessageLength(accumulatedMessage)) > 0)
                    {
                        string message = accumulatedMessage.Substring(0, messageLength);
                        accumulatedMessage = accumulatedMessage.Substring(messageLength);

                        if (IsCompleteJsonMessage(message))
                        {
                            logger.LogDebug("Received message from LegacyHost: {Message}", message);

                            // Handle the message
                            OnMessageReceived?.Invoke(message);
                        }
                    }

                    // Keep any incomplete remainder for the next read
                    messageBuilder.Clear();
                    // Only the unconsumed tail is kept, so dispatched messages are not seen again.
                    messageBuilder.Append(accumulatedMessage);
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

        /// <summary>
        /// Returns the char length of the first complete JSON value, leading whitespace included,
        /// or -1 when none is complete yet or the text is invalid; with isFinalBlock false, TrySkip
        /// returns false on a cut-off value instead of throwing.
        /// </summary>
        private static int GetFirstJsonMessageLength(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            var reader = new System.Text.Json.Utf8JsonReader(bytes, false, default);
            try
            {
                if (reader.Read() && reader.TrySkip())
                {
                    // BytesConsumed counts bytes, so it is converted to chars to match the
                    // Substring indices.
                    return Encoding.UTF8.GetCharCount(bytes, 0, (int)reader.BytesConsumed);
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
            return -1;
        }

        private static bool IsCompleteJsonMessage(string message)
        {
            try
            {
                // Simple validation - check if it parses as JSON
                using var document = System.Text.Json.JsonDocument.Parse(message);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Only the first Dispose call stops the loop and disposes the cancellation source.
            if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
            {
                Stop();
                cts.Dispose();
            }
        }
    }
}
