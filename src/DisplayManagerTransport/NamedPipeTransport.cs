/*
 * Connects as a client to a named pipe on the local machine and relays length-prefixed UTF-8
 * messages between that pipe and one subscribed IMessageHandler. Start runs a background task that
 * retries Connect until the caller's cancellation token fires. Once connected, that task reads
 * frames and passes each to handler.Send, while a second task polls handler.Receive and writes the
 * results to the pipe. When the connection drops, both loops end, the client stream is replaced
 * and connecting resumes. Stop cancels the shared token, closes the pipe and waits for the connect
 * task.
 */
using Serilog;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DisplayManagerTransport
{
    public class NamedPipeTransport : ITransport, IDisposable
    {
        private readonly string _pipeName;
        protected NamedPipeClientStream _pipeClient;
        /// <summary>
        /// Supplied by the caller and never replaced; once Stop cancels it, any later Start gets a
        /// connect loop that exits at once.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        protected Task _connectReadTask;
        protected Task _sendTask;
        private IMessageHandler handler = null;
        private bool _disposed = false;
        /// <summary>
        /// Guarded by _stateLock in Start and Stop, so repeated calls only log a warning.
        /// </summary>
        protected bool _isRunning = false;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Pause in milliseconds when a read yields nothing or no handler is subscribed.
        /// </summary>
        const int sleepDuration = 100;
        /// <summary>
        /// Milliseconds per Connect attempt; expiry raises TimeoutException, which PipeConnect
        /// treats as a reason to retry.
        /// </summary>
        const int connectTimeout = 1000;
        /// <summary>
        /// Timeout in milliseconds passed to handler.Receive on each pass of the send loop.
        /// </summary>
        const int sendWaitTimeMs = 1000;


        public NamedPipeTransport(string pipeName, CancellationTokenSource cancellationTokenSource)
        {
            this._pipeName = pipeName;
            this._pipeClient = new NamedPipeClientStream(".", this._pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            this._cancellationTokenSource = cancellationTokenSource;
            this._connectReadTask = null;
            this._sendTask = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Stop runs first so both loops have ended before the stream and tasks are
                // disposed.
                Stop();
                _pipeClient?.Dispose();
                _connectReadTask?.Dispose();
                _sendTask?.Dispose();
            }

            _disposed = true;
        }

        public void Start()
        {
            lock (_stateLock)
            {
                if (_isRunning)
                {
                    Log.Warning("NamedPipeTransport is already running.");
                    return;
                }

                _isRunning = true;

                Log.Information("Starting connection to server...");
                // The connect and read loop runs on a thread-pool task so that Start returns
                // immediately.
                _connectReadTask = Task.Run(() => 
                {
                    Thread.CurrentThread.Name = "NamedPipeTransport-ConnectReadThread";
                    Log.Information($"Thread name: {Thread.CurrentThread.Name} started");
                    PipeConnect();
                    Log.Information($"Thread name: {Thread.CurrentThread.Name} ended");
                });
            }
        }

        /// <summary>
        /// Only a TimeoutException leads to another attempt; cancellation or any other exception,
        /// including InvalidDataException thrown by CwRead, ends the loop for good.
        /// </summary>
        private void PipeConnect()
        {
            Log.Information("Attempting to connect to server...");
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                try
                {
                    _pipeClient.Connect(connectTimeout);

                    if (_pipeClient.IsConnected)
                    {
                        Log.Information("Connected to server");

                        _sendTask = Task.Run(() =>
                        {
                            Thread.CurrentThread.Name = "NamedPipeTransport-SendThread";
                            Log.Information($"Thread name: {Thread.CurrentThread.Name} started");

                            try
                            {
                                ReadFromHandler(_cancellationTokenSource.Token);
                            }
                            finally
                            {
                                Log.Information($"Thread name: {Thread.CurrentThread.Name} ended");
                            }
                        });

                        // Blocks here until the token is cancelled or the pipe disconnects.
                        ReadFromPipe(_cancellationTokenSource.Token);
                        // Lets the sender stop using the old stream before it is disposed; it
                        // exits once IsConnected turns false or the token is cancelled.
                        _sendTask.Wait();
                        _pipeClient.Dispose();
                        // The old stream has been disposed, so the next Connect needs a fresh
                        // client.
                        _pipeClient = new NamedPipeClientStream(".", this._pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    }
                }
                catch (TimeoutException)
                {
                    Log.Debug("Connection attempt timed out. Retrying...");
                }
                catch (OperationCanceledException)
                {
                    Log.Information("Connection attempt cancelled.");
                    break;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while connecting to server.");
                    break;
                }
            }
        }

        public void Stop()
        {
            lock (_stateLock)
            {
                if (!_isRunning)
                {
                    Log.Warning("NamedPipeTransport is not running.");
                    return;
                }

                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    Log.Information("Stopping NamedPipeTransport...");
                    _cancellationTokenSource.Cancel();
                }

                _pipeClient?.Close();
                // Waiting inside the lock means a concurrent Start cannot begin until the connect
                // task has finished.
                _connectReadTask?.Wait();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Returns null when not connected, when fewer than 4 header bytes arrive, or when the
        /// payload is empty; a negative length throws.
        /// </summary>
        public string CwRead()
        {
            if (!_pipeClient.IsConnected)
            {
                Log.Error("Pipe client is not connected.");
                return null;
            }

            byte[] lengthBuffer = ReadMessageBytes(4);
            // The array holds fewer than 4 bytes only when Read hit end of stream first.
            int bytesRead = lengthBuffer.Length;

            if (bytesRead == 4)
            {
                int length = BitConverter.ToInt32(lengthBuffer, 0);
                if (length < 0)
                {
                    throw new InvalidDataException($"Invalid message length received from pipe: {length}");
                }

                byte[] buffer = ReadMessageBytes(length);
                bytesRead = buffer.Length;

                if (bytesRead > 0)
                {
                    // CR and LF are removed anywhere in the text and NULs only at the ends, so
                    // "ab\r\n\0" becomes "ab". A truncated payload is still returned.
                    return Encoding.UTF8.GetString(buffer, 0, bytesRead).Replace("\r", "").Replace("\n", "").Trim('\0');
                }
            }
            return null;
        }

        /// <summary>
        /// Reads until length bytes are collected or Read returns 0 at end of stream, so the result
        /// can be shorter than length. With length 10000 and full reads, the chunk sizes are 4096,
        /// 4096 and 1808.
        /// </summary>
        private byte[] ReadMessageBytes(int length)
        {
            using (var message = new MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(length, 4096)];
                int remaining = length;
                while (remaining > 0)
                {
                    int read = _pipeClient.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read == 0)
                    {
                        break;
                    }
                    message.Write(chunk, 0, read);
                    remaining -= read;
                }
                return message.ToArray();
            }
        }

        public void CwSend(string message)
        {
            if (!_pipeClient.IsConnected)
            {
                Log.Error("Pipe client is not connected.");
                return;
            }

            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            // The frame is a 4-byte length in host byte order followed by the UTF-8 bytes, so "hi"
            // on a little-endian machine becomes 02 00 00 00 68 69.
            byte[] lengthPrefixedMessage = BitConverter.GetBytes(messageBytes.Length).Concat(messageBytes).ToArray();

            _pipeClient.Write(lengthPrefixedMessage, 0, lengthPrefixedMessage.Length);
            _pipeClient.Flush();
        }

        /// <summary>
        /// Feeds each decoded frame to the handler until cancellation or disconnect.
        /// </summary>
        private void ReadFromPipe(CancellationToken cancellationToken)
        {
            Log.Information("Started reading from pipe...");

            while (!cancellationToken.IsCancellationRequested && _pipeClient.IsConnected)
            {
                string message = CwRead();

                if (message == null)
                {
                    // A null here means an empty frame or a closed stream; the loop condition then
                    // ends the loop on disconnect.
                    Thread.Sleep(sleepDuration);
                    continue;
                }

                // A message that arrives while no handler is set is dropped, not queued.
                if (handler == null)
                {
                    Log.Information("Handler is not subscribed.");
                    Thread.Sleep(sleepDuration);
                    continue;
                }

                Log.Information($"Received message: {message}");
                handler.Send(message);
            }
        }

        private void ReadFromHandler(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && _pipeClient.IsConnected)
            {
                if (handler == null)
                {
                    Log.Information("Handler is not subscribed.");
                    Thread.Sleep(sleepDuration);
                    continue;
                }

                string message = handler.Receive(sendWaitTimeMs);
                // Null or empty results are skipped without sleeping, so the pace of this loop
                // depends on how long Receive waits.
                if (message == null || message == "")
                {
                    continue;
                }

                Log.Information($"Sending message: {message}");
                CwSend(message);
            }
        }

        /// <summary>
        /// Replaces any earlier handler; both loops read the field on every pass, so a handler set
        /// after Start is picked up.
        /// </summary>
        public void SubscribeHandler(IMessageHandler handler)
        {
            this.handler = handler;
        }
    }
}
