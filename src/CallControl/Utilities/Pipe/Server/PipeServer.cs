/*
 * Hosts a named-pipe server that serves one client connection at a time on a background task and
 * raises OnMessage for every message the codec decodes. Start runs ServerLoopAsync, which first
 * creates a named mutex so a second server using the same MutexName stops at startup, then
 * repeatedly builds a server stream, waits for a client and reads messages in HandleClientAsync
 * until that client leaves. Stop cancels the shared token source, disposes the stream to break a
 * pending wait, waits for the loop and releases the stream and mutex. Send writes to the current
 * client through the same stream.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CallControl.Utilities.Pipe.Message;
using Microsoft.Extensions.Logging;

namespace CallControl.Utilities.Pipe.Server
{
    /// <summary>
    /// IPC server that accepts a single client connection at a time (connection-per-event)
    /// Allows serialization of the messages (currently supports Binary, JSON and plain text)
    /// </summary>
    /// <typeparam name="TMessage">Message type</typeparam>
    public class PipeServer<TMessage> : IPipeServer<TMessage>
    {
        private readonly ILogger _logger;
        private readonly PipeServerConfig _config;
        private readonly IMessageCodec<TMessage> _codec;

        /// <summary>
        /// Set by Start and cleared only by Stop; it stays set when the loop ends early, for
        /// example because the mutex already exists, so Start keeps refusing until Stop is called.
        /// </summary>
        private Task _serverTask;
        private readonly object _serverTaskLock = new object();
        /// <summary>
        /// Replaced in Start only when a previous Stop has already cancelled it, so a stop-start
        /// cycle gets a live token.
        /// </summary>
        private CancellationTokenSource _cts = new();

        /// <summary>
        /// Replaced for each client connection and used by Send from the caller's thread.
        /// </summary>
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Created with initiallyOwned false and never waited on; holding the handle open for the
        /// server's lifetime is what keeps the name taken.
        /// </summary>
        private Mutex _mutex;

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
        /// PipeServer
        /// </summary>
        /// <param name="config"></param>
        /// <param name="codec"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentException"></exception>
        public PipeServer(
            PipeServerConfig config,
            IMessageCodec<TMessage> codec,
            ILogger logger)
        {
            _logger = logger;
            _config = config;
            _codec = codec;

            // All three names are required; blank or whitespace values fail here rather than when
            // the loop starts.
            if (string.IsNullOrWhiteSpace(_config.ServerName))
                throw new ArgumentException($"{nameof(_config.ServerName)} must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.PipeName))
                throw new ArgumentException($"{nameof(_config.PipeName)} must be provided", nameof(config));
            if (string.IsNullOrWhiteSpace(_config.MutexName))
                throw new ArgumentException($"{nameof(_config.MutexName)} must be provided", nameof(config));
        }

        /// <summary>
        /// Starts named pipe server
        /// </summary>
        public void Start()
        {
            lock (_serverTaskLock)
            {
                if (_serverTask != null)
                {
                    _logger.LogWarning("'{ServerName}' is already running", _config.ServerName);
                    return;
                }

                if (_cts.IsCancellationRequested)
                {
                    _cts.Dispose();
                    _cts = new CancellationTokenSource();
                }

                // The lock covers both the null check and this assignment, so two concurrent Start
                // calls launch only one loop.
                _serverTask = Task.Run(ServerLoopAsync);
            }
        }

        /// <summary>
        /// Stops named pipe server
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cancel first so the loop exits instead of starting another wait once the stream
                // is disposed.
                _cts.Cancel();
                _pipeServer?.Dispose(); // ends a pending wait for a client where the runtime ignores the cancellation (Mono)
                // If the dispose above makes WaitForConnectionAsync throw ObjectDisposedException
                // rather than a cancellation, the loop logs it as an error, sees the cancelled
                // token and ends, so this wait still returns.
                _serverTask?.Wait();
                _serverTask = null;

                // Disposes whichever stream is current once the loop has ended, including one the
                // loop created between its token check and the dispose above.
                _pipeServer?.Dispose();
                _pipeServer = null;
                // Releasing the handle frees the name so another server, or a later Start of this
                // one, can create it afresh.
                _mutex?.Dispose();
                _mutex = null;

                _logger.LogInformation("'{ServerName}' stopped", _config.ServerName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while stopping '{ServerName}'", _config.ServerName);
            }
        }

        /// <summary>
        /// Sends message to client
        /// </summary>
        /// <param name="message"></param>
        public void Send(TMessage message)
        {
            try
            {
                // A send with no client connected is logged and dropped rather than queued.
                if (_pipeServer == null || !_pipeServer.IsConnected)
                {
                    _logger.LogWarning("'{ServerName}' not connected - skipping send", _config.ServerName);
                    return;
                }

                // don't await, fire and forget
                _codec.WriteAsync(_pipeServer, message, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while sending message on '{ServerName}'", _config.ServerName);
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
            if (wasDisposed)
                return;

            Stop();
            _cts.Dispose();
        }

        private async Task ServerLoopAsync()
        {
            _logger.LogInformation("'{ServerName}' started", _config.ServerName);

            try
            {
                // Try create/open mutex
                if (!InitializeMutexIfNeeded())
                {
                    // Reached when the named mutex already existed or could not be created; the
                    // loop ends and the finally block still runs.
                    _logger.LogWarning("'{ServerName}' failed to initialize mutex", _config.ServerName);
                    return;
                }

                CancellationToken token = _cts.Token;
                while (!token.IsCancellationRequested)
                {
                    try
                    {

                        // Each client gets a new instance after the old one is disconnected and
                        // disposed.
                        InitializePipeServer();

                        _logger.LogInformation("Waiting for client to connect on '{ServerName}'...", _config.ServerName);
                        // Cancellation here throws OperationCanceledException, handled below as a
                        // normal stop.
                        await _pipeServer.WaitForConnectionAsync(token);
                        _logger.LogInformation("Client connected to '{ServerName}'", _config.ServerName);

                        // HandleClientAsync swallows its own errors, so a departing client returns
                        // here and the loop immediately prepares for the next one.
                        await HandleClientAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("'{ServerName}' loop cancelled", _config.ServerName);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // No delay follows: after an error creating the stream or accepting a
                        // client, the loop retries at once while the token is not cancelled.
                        _logger.LogError(ex, "Error in '{ServerName}' loop", _config.ServerName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in '{ServerName}' ServerLoopAsync", _config.ServerName);
            }
            finally
            {
                // Disconnects a client still attached when the loop ends; Stop disposes the stream
                // afterwards.
                DisconnectPipeServer();
                _logger.LogInformation("'{ServerName}' finished", _config.ServerName);
            }
        }

        private async Task HandleClientAsync(CancellationToken token)
        {
            try
            {
                // Checked before each read; IsConnected turns false once the client end closes.
                while (_pipeServer?.IsConnected == true && !token.IsCancellationRequested)
                {
                    // MessageBinaryCodec and MessageJsonCodec both throw EndOfStreamException when
                    // the stream ends, which is handled below as a client disconnect.
                    TMessage message = await _codec.ReadAsync(_pipeServer, token);

                    OnMessage?.Invoke(message);
                }
            }
            catch (EndOfStreamException)
            {
                _logger.LogInformation("Client disconnected from '{ServerName}'", _config.ServerName);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Client handling on '{ServerName}' canceled", _config.ServerName);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by an OnMessage handler also land here, ending reads from this
                // client; ServerLoopAsync then waits for the next one.
                _logger.LogError(ex, "Error while handling client on '{ServerName}'", _config.ServerName);
            }
        }

        private void InitializePipeServer()
        {
            // Creates new instance of named pipe server for next incoming connection
            _logger.LogDebug("Initializing '{ServerName}'", _config.ServerName);

            // Disconnect existing server prior to creating a new one
            DisconnectPipeServer();

            // The previous instance is disposed before the new one is built, so with the default
            // MaxInstances of 1 the single allowed instance is free again.
            _pipeServer?.Dispose();
            // TransmissionMode falls back to Byte, the enum's zero value, when the config leaves
            // it unset.
            _pipeServer = new NamedPipeServerStream(_config.PipeName, _config.Direction, _config.MaxInstances, _config.TransmissionMode, _config.Options);
        }

        private void DisconnectPipeServer()
        {
            // Disconnect ends only the client's session; the stream object stays until
            // InitializePipeServer or Stop disposes it.
            if (_pipeServer != null && _pipeServer.IsConnected)
            {
                _pipeServer.Disconnect();
            }
        }

        private bool InitializeMutexIfNeeded()
        {
            try
            {
                // isNew is true only when this call created the named mutex. With two servers
                // started on the same MutexName, the first gets true and keeps _mutex, while the
                // second gets false, closes its handle and returns false.
                _mutex = new Mutex(false, _config.MutexName, out bool isNew);
                if (!isNew)
                {
                    _mutex.Close();
                    _mutex = null;
                }
                return isNew;
            }
            catch (Exception ex)
            {
                // Creation failures are logged and treated like an existing mutex, so the loop
                // does not start.
                _logger.LogError(ex, "'{ServerName}' failed to create/open mutex", _config.ServerName);
                return false;
            }
        }
    }
}
