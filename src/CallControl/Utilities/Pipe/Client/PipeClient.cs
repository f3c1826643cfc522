/*
 * Keeps a named-pipe connection to a server alive on a background task and raises OnMessage for
 * every message the codec decodes from it. Start runs ClientLoopAsync, which builds a fresh client
 * stream, connects, reads messages in HandleServerAsync until the connection ends, and repeats
 * until the shared CancellationTokenSource is cancelled. Stop cancels that source, waits for the
 * loop and disposes the stream, and Dispose calls Stop once. Send writes through the same
 * _pipeClient the loop reads from, so it only works while a connection is up.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CallControl.Utilities.Pipe.Message;
using Microsoft.Extensions.Logging;

namespace CallControl.Utilities.Pipe.Client
{
    /// <summary>
    /// IPC client that connects to an existing server (connection-per-event)
    /// Allows serialization of the messages (currently supports Binary, JSON and plain text)
    /// </summary>
    /// <typeparam name="TMessage">Message type</typeparam>
    public class PipeClient<TMessage> : IPipeClient<TMessage>
    {
        private readonly ILogger _logger;
        private readonly PipeClientConfig _config;
        private readonly IMessageCodec<TMessage> _codec;

        /// <summary>
        /// Set by Start and cleared only by Stop, so it still marks the client as running after the
        /// loop has ended on its own, and Start refuses a second loop until Stop is called.
        /// </summary>
        private Task _clientTask;
        private readonly object _clientTaskLock = new object();
        /// <summary>
        /// Shared by Start, Stop and the loop; replaced in Start only when a previous Stop has
        /// already cancelled it.
        /// </summary>
        private CancellationTokenSource _cts = new();

        /// <summary>
        /// Replaced by the loop on every connection attempt and read by Send from the caller's
        /// thread.
        /// </summary>
        private NamedPipeClientStream _pipeClient;

        /// <summary>
        /// 0 until Dispose runs, then 1; swapped atomically so only the first Dispose call does any
        /// work.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Message received event
        /// </summary>
        public event Action<TMessage> OnMessage;

        /// <summary>
        /// PipeClient
        /// </summary>
        /// <param name="config"></param>
        /// <param name="codec"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentException"></exception>
        public PipeClient(
            PipeClientConfig config,
            IMessageCodec<TMessage> codec,
            ILogger logger)
        {
            _logger = logger;
            _config = config;
            _codec = codec;

            // Blank or whitespace names fail here rather than later in the loop; ServerName
            // defaults to "." in the config, so it fails only when set blank explicitly.
            if (string.IsNullOrWhiteSpace(_config.ClientName))
                throw new ArgumentException($"{nameof(_config.ClientName)} must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.PipeName))
                throw new ArgumentException($"{nameof(_config.PipeName)} must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.ServerName))
                throw new ArgumentException($"{nameof(_config.ServerName)} must be provided", nameof(config));
        }

        /// <summary>
        /// Starts named pipe client
        /// </summary>
        public void Start()
        {
            lock (_clientTaskLock)
            {
                if (_clientTask != null)
                {
                    _logger.LogWarning("'{ClientName}' is already running", _config.ClientName);
                    return;
                }

                // Without a fresh source after Stop, the new loop would read an already-cancelled
                // token and exit at once.
                if (_cts.IsCancellationRequested)
                {
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }

                // The lock covers both the null check and this assignment, so two concurrent Start
                // calls launch only one loop.
                _clientTask = Task.Run(ClientLoopAsync);
            }
        }

        /// <summary>
        /// Stops named pipe client
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cancelling first makes the pending ConnectAsync, ReadAsync or reconnection delay
                // throw, so the loop leaves its current await and returns.
                _cts.Cancel();
                // The loop catches its own exceptions and runs its disconnecting finally block
                // before this wait returns.
                _clientTask?.Wait();
                _clientTask = null;

                // Disposed after the loop has finished; the loop's finally only disposes a
                // connected stream, so this also releases one that never connected.
                _pipeClient?.Dispose();
                _pipeClient = null;

                _logger.LogInformation("'{ClientName}' stopped", _config.ClientName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while stopping '{ClientName}'", _config.ClientName);
            }
        }

        /// <summary>
        /// Sends message to server
        /// </summary>
        /// <param name="message"></param>
        public void Send(TMessage message)
        {
            try
            {
                // A send between connections, or after the server has gone, is logged and dropped
                // rather than queued.
                if (_pipeClient == null || !_pipeClient.IsConnected)
                {
                    _logger.LogWarning("'{ClientName}' not connected - skipping send", _config.ClientName);
                    return;
                }

                // don't await, fire and forget
                _codec.WriteAsync(_pipeClient, message, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while sending message on '{ClientName}'", _config.ClientName);
            }
        }

        /// <summary>
        /// Dispose method - only called when using DI container. If disposing manually, call Stop.
        /// </summary>
        public void Dispose()
        {
            // Exchange returns the previous value: the first call sees 0 and continues, and every
            // later call sees 1 and returns.
            bool wasDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (wasDisposed) return;

            Stop();
            // Stop keeps the source so Start can test whether it was cancelled; only Dispose
            // releases it for good.
            _cts.Dispose();
        }

        private async Task ClientLoopAsync()
        {
            _logger.LogInformation("'{ClientName}' started", _config.ClientName);

            try
            {
                // Read once per loop run; Start replaces _cts only when no loop is running.
                CancellationToken token = _cts.Token;
                while (!token.IsCancellationRequested)
                {
                    try 
                    {
                        // Each connection attempt gets a new stream after the previous one is
                        // disconnected and disposed.
                        InitializePipeClient();

                        _logger.LogInformation("Connecting to server on '{ClientName}'...", _config.ClientName);
                        await _pipeClient.ConnectAsync(token);
                        _logger.LogInformation("Connected to server on '{ClientName}'", _config.ClientName);

                        // HandleServerAsync catches every exception, so a server disconnect or a
                        // throwing OnMessage handler returns here normally and the loop reconnects
                        // at once, with no delay.
                        await HandleServerAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when cancellation hits ConnectAsync; the finally block below
                        // still runs.
                        _logger.LogInformation("'{ClientName}' loop cancelled", _config.ClientName);
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in '{ClientName}' loop", _config.ClientName);

                        // Only failures while creating or connecting the stream reach this
                        // handler. A null or non-positive delay skips the wait and the next
                        // attempt starts immediately; with 500, the loop pauses 500 ms between
                        // attempts.
                        if (_config.ReconnectionDelayMilliseconds > 0)
                        {
                            _logger.LogInformation("Waiting {DelayMs}ms before reconnecting '{ClientName}'...", _config.ReconnectionDelayMilliseconds, _config.ClientName);
                            // If Stop cancels during this wait, the exception leaves this catch
                            // block and is logged by the outer handler before finally runs.
                            await Task.Delay(_config.ReconnectionDelayMilliseconds.Value, token);
                        }
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in '{ClientName}' ClientLoopAsync", _config.ClientName);
            }
            finally
            {
                // Runs on every exit path, whether by cancellation, an outer error or the token
                // check ending the loop.
                DisconnectPipeClient();
                _logger.LogInformation("'{ClientName}' finished", _config.ClientName);
            }
        }

        private async Task HandleServerAsync(CancellationToken token)
        {
            try
            {
                // Checked before each read; IsConnected turns false once the server end closes.
                while (_pipeClient?.IsConnected == true && !token.IsCancellationRequested)
                {
                    // MessageBinaryCodec and MessageJsonCodec both throw EndOfStreamException when
                    // the stream ends, which is handled below as a server disconnect.
                    TMessage message = await _codec.ReadAsync(_pipeClient, token);

                    // Message is received
                    OnMessage?.Invoke(message);
                }
            }
            catch (EndOfStreamException)
            {
                _logger.LogInformation("Server disconnected from '{ClientName}'", _config.ClientName);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Server handling on '{ClientName}' canceled", _config.ClientName);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by an OnMessage handler also land here, ending reads on this
                // connection; ClientLoopAsync then reconnects.
                _logger.LogError(ex, "Error while handling server on '{ClientName}'", _config.ClientName);
            }
        }

        private void InitializePipeClient()
        {
            // Creates new instance of named pipe client
            _logger.LogDebug("Initializing '{ClientName}'", _config.ClientName);

            // Disconnect existing client prior to creating a new one
            DisconnectPipeClient();

            // Disposes the previous stream even when it never connected, which
            // DisconnectPipeClient skips; disposing an already-disposed stream again has no
            // effect.
            _pipeClient?.Dispose();
            _pipeClient = new NamedPipeClientStream(_config.ServerName, _config.PipeName, _config.Direction, _config.Options);
        }

        private void DisconnectPipeClient()
        {
            // Only a connected stream is disposed here, and errors from Dispose are swallowed so
            // they cannot escape the loop's finally block.
            if (_pipeClient?.IsConnected == true)
            {
                try { _pipeClient.Dispose(); } catch { }
            }
        }
    }
}
