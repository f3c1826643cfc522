using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Encryption;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

namespace LensControlService.JsonMessageClient;

/// <summary>
/// JSON message registration implementation for <see cref="JsonSocketClient"/>.
/// </summary>
public record SocketClientRegistration : IMessageHandlerRegistration
{
    /// <summary>
    /// Type of the message that will be sent upon during registration.
    /// </summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// Unique registration Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}

/// <summary>
/// A simple JSON message client that can send and receive messages.
/// Supports encryption and automatic reconnection.
/// </summary>
public class JsonSocketClient : IMessageClient<JsonMessage>, IDisposable
{
    /// <summary>
    /// Byte type of Start-of-heading
    /// </summary>
    const byte MessageDelimiterByte = 0x01;

    /// <summary>
    /// Message DELIMITER is Start-of-heading character (hexadecimal 01 in ASCII).
    /// </summary>
    const char MessageDelimiterChar = (char)MessageDelimiterByte;

    /// <summary>
    /// The delay between reconnection attempts in milliseconds.
    /// </summary>
    /// <remarks>
    /// Default value is 3000 milliseconds (3 seconds).
    /// </remarks>
    public int ReconnectionInterval { get; set; } = DefaultReconnectionInterval;

    /// <summary>
    /// Whether to use encryption for sending messages.
    /// </summary>
    /// <remarks>
    /// If <c>true</c>, messages will be encrypted before sending.
    /// If <c>false</c>, messages will be sent in plain text.
    /// </remarks>
    public bool UseEncryption { get; set; }

    /// <summary>
    /// Gets the public key of LCS in base64 format that clients can use to encrypt messages for the server.
    /// </summary>
    public string LcsPublicKey => Convert.ToBase64String(lcsRsaKeys.ExportRSAPublicKey());

    private const int DefaultReconnectionInterval = 3000;
    private const string EncryptedData = "d";
    private readonly int bufferSize;
    private readonly ILogger<JsonSocketClient> logger;
    private readonly IKeyValueDatabase? database;
    /// <summary>
    /// Handlers are keyed by the simple class name of the message type, and incoming messages are
    /// looked up by message.Type. The Type on the wire must therefore equal that class name.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Action<IMessage>>> handlersForMessageType = [];
    private readonly JsonMessageParser<JsonMessage> parser = new();
    /// <summary>
    /// A single decoder is kept across reads, so a UTF-8 character split between two reads still
    /// decodes. It is reset when each read task starts.
    /// </summary>
    private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Connects only to the loopback address.
    /// </summary>
    private readonly string hostname = IPAddress.Loopback.ToString();
    private TcpClient? tcpClient;
    private CancellationTokenSource cancellation = new();
    private Task reconnectionTask = Task.CompletedTask;
    private Task messagesTask = Task.CompletedTask;
    private Stream stream = Stream.Null;
    private bool isConnected;
    private bool disposed;
    private RSA? clientsPublicKey;
    private readonly RSA lcsRsaKeys;

    /// <summary>
    /// Init with an already connected TCP client.
    /// </summary>
    /// <param name="logger">Logger</param>
    /// <param name="tcpClient">Connected TCP client</param>
    /// <param name="bufferSize">Size of the read buffer</param>
    public JsonSocketClient(ILogger<JsonSocketClient> logger, TcpClient tcpClient, int bufferSize = 4096)
    {
        this.logger = logger;
        this.tcpClient = tcpClient;
        this.bufferSize = bufferSize;
        // Each instance makes its own 2048-bit key pair. Clients must encrypt to this instance's
        // LcsPublicKey.
        lcsRsaKeys = RSA.Create(2048);
    }

    /// <summary>
    /// Init with a database holding the port to connect to; reconnects automatically.
    /// </summary>
    /// <param name="logger">Logger</param>
    /// <param name="database">Database holding the socket port number</param>
    /// <param name="bufferSize">Size of the read buffer</param>
    public JsonSocketClient(ILogger<JsonSocketClient> logger, IKeyValueDatabase database, int bufferSize = 4096)
    {
        this.logger = logger;
        this.bufferSize = bufferSize;
        this.database = database;
        lcsRsaKeys = RSA.Create(2048);
        ReconnectAutomatically = true;
    }

    /// <summary>
    /// Is client currently connected?
    /// </summary>
    public bool IsConnected
    {
        get => isConnected;
        // The events are raised synchronously on whichever thread sets the value; on a disconnect,
        // that is the read task.
        private set
        {
            isConnected = value;

            if (value)
            {
                Connected?.Invoke();
            }
            else
            {
                Disconnected?.Invoke();
            }
        }
    }

    /// <summary>
    /// You can set this to true to make the client reconnect automatically after disconnecting.
    /// </summary>
    public bool ReconnectAutomatically { get; set; }

    /// <summary>
    /// This event is called after the client is disconnected.
    /// </summary>
    public event MessageClientEventHandler? Disconnected;

    /// <summary>
    /// This event is called after the client is connected.
    /// </summary>
    public event MessageClientEventHandler? Connected;

    /// <summary>
    /// Start async communication, depends on if <see cref="tcpClient"/> was passed during constructor or not.
    /// </summary>
    public void Start()
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogWarning("Starting communication");
        }


        // A supplied TcpClient is read at once. Otherwise the client either connects once,
        // throwing on failure, or starts the reconnect loop.
        if (tcpClient == null)
        {
            Action startAction = ReconnectAutomatically
                ? StartReconnectTask
                : ConnectToPort;

            startAction.Invoke();
            return;
        }

        StartReadingMessagesTask();
    }

    /// <summary>
    /// Stop communication.
    /// </summary>
    public void Stop()
    {
        // ReconnectAutomatically is cleared before the close, so the disconnect handling the close
        // triggers starts no new reconnect loop.
        ReconnectAutomatically = false;
        tcpClient?.Close();
        cancellation.Cancel();
    }

    /// <summary>
    /// Stop communication asynchronously.
    /// </summary>
    /// <remarks>
    /// This method will stop the communication and wait for both the reconnection task and the messages task to complete.
    /// If either task is canceled, it will handle the cancellation gracefully.
    /// </remarks>
    /// <exception cref="Exception">
    /// Thrown if an unexpected error occurs while waiting for the tasks to complete.
    /// </exception>
    public async Task StopAsync()
    {
        Stop();

        try
        {
            var tasks = new Task[] { reconnectionTask, messagesTask };
            // A cancellation is swallowed; any other fault of either task is rethrown.
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Send message.
    /// </summary>
    /// <remarks>
    /// The message will be serialized and sent over the network stream.
    /// If encryption is enabled, the message will be encrypted before sending.
    /// If the client is not connected, an exception will be thrown.
    /// </remarks>
    /// <typeparam name="OutgoingMessageT">Message type</typeparam>
    /// <param name="message">Message to send</param>
    /// <exception cref="IOException"></exception>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="ObjectDisposedException"></exception>
    public void Send<OutgoingMessageT>(OutgoingMessageT message, bool bypassEncryption = false)
        where OutgoingMessageT : JsonMessage
    {
        if (!IsConnected)
        {
            throw new IOException("Client is disconnected");
        }

        logger.LogTrace("Sending message: {Message}", JsonSerializer.Serialize(message));

        // Each message is followed by a 0x01 delimiter. Serialized JSON escapes control
        // characters, so a raw 0x01 never appears inside a message.
        stream.Write(GetMessageBytes(message, bypassEncryption).Append(MessageDelimiterByte).ToArray());
        stream.Flush();
    }

    /// <summary>
    /// Register message handlers.
    /// </summary>
    /// <param name="handler">Message handler</param>
    /// <typeparam name="IncomingMessageT">Message type</typeparam>
    public IMessageHandlerRegistration RegisterMessageHandler<IncomingMessageT>(Action<IncomingMessageT> handler)
                    where IncomingMessageT : JsonMessage
    {
        var typeName = typeof(IncomingMessageT).Name;

        // If another thread adds the group first, TryAdd fails and the indexer below uses that
        // existing group.
        if (!handlersForMessageType.ContainsKey(typeName))
        {
            handlersForMessageType.TryAdd(typeName, []);
        }

        // This exists to create a closure
        var closure = (IMessage message) =>
        {
            if (message is IncomingMessageT specificMessage)
            {
                handler.Invoke(specificMessage);
            }
            else
            {
                // This exception is caught by the per-message handling in ReadMessage and logged,
                // and any handlers after this one are skipped for that message. It happens when
                // two message classes share a simple name.
                throw new InvalidOperationException($"Message type is {message.GetType().Name} and does not match handler argument type: {typeof(IncomingMessageT).Name}");
            }
        };

        var registration = new SocketClientRegistration { Type = typeName };

        _ = handlersForMessageType[typeName].TryAdd(registration.Id, closure);

        return registration;
    }

    /// <summary>
    /// Unregister message handlers.
    /// </summary>
    /// <param name="registration">Message handler registration</param>
    /// <returns>Success flag</returns>
    /// <exception cref="ArgumentException"></exception>
    public bool UnregisterMessageHandler(IMessageHandlerRegistration registration)
    {
        // Returns false when the type or id is unknown, including a second unregister, and throws
        // for a registration from another client kind.
        if (registration is SocketClientRegistration socketClientRegistration)
        {
            if (handlersForMessageType.TryGetValue(socketClientRegistration.Type, out var handlers))
            {
                if (!handlers.TryRemove(socketClientRegistration.Id, out _))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        else
        {
            throw new ArgumentException("Incorrect registration type");
        }

        return true;
    }

    /// <summary>
    /// Set the client's public key for encryption purposes.
    /// </summary>
    /// <param name="publicKeyBase64">Client's RSA public key in base64 format</param>
    /// <remarks>
    /// This should be called when the client sends their public key after connecting.
    /// </remarks>
    /// <returns>Indication of success</returns>
    public bool SetClientsPublicKey(string publicKeyBase64)
    {
        // An empty key clears any earlier client key.
        if (string.IsNullOrEmpty(publicKeyBase64))
        {
            logger.LogDebug("Client did not provide their public key");
            clientsPublicKey?.Dispose();
            clientsPublicKey = null;
            return false;
        }

        try
        {
            var newPublicKey = RSA.Create();
            var keyBytes = Convert.FromBase64String(publicKeyBase64);
            // On any failure except empty input, the earlier client key is kept.
            newPublicKey.ImportRSAPublicKey(keyBytes, out _);

            // Validate key size (prevent weak keys)
            if (newPublicKey.KeySize < 2048)
            {
                logger.LogWarning("Client provided RSA public key with insufficient size: {KeySize} bits (min: 2048)", newPublicKey.KeySize);
                newPublicKey.Dispose();
                return false;
            }

            clientsPublicKey?.Dispose();
            clientsPublicKey = newPublicKey;
            return true;
        }
        catch (FormatException ex)
        {
            logger.LogWarning("Client provided invalid base64-encoded public key: {Message}", ex.Message);
            return false;
        }
        catch (CryptographicException ex)
        {
            logger.LogWarning("Client provided invalid RSA public key: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error while setting client's public key");
            return false;
        }
    }

    private byte[] GetMessageBytes<OutgoingMessageT>(OutgoingMessageT message, bool bypassEncryption = false)
        where OutgoingMessageT : JsonMessage
    {
        // The encrypted form is the serialized envelope, itself JSON, so the framing is the same
        // either way.
        return bypassEncryption || UseEncryption == false
            ? JsonSerializer.SerializeToUtf8Bytes(message, DefaultJsonOptions.Serialize)
            : JsonSerializer.SerializeToUtf8Bytes(EncryptionService.Encrypt(JsonSerializer.Serialize(message, DefaultJsonOptions.Serialize), clientsPublicKey), DefaultJsonOptions.Serialize);
    }

    private void StartReconnectTask()
    {
        if (!reconnectionTask.IsCompleted)
        {
            cancellation.Cancel();
        }

        // A fresh source replaces one that Stop already cancelled; otherwise a restarted loop
        // would end at once.
        cancellation = new();

        reconnectionTask = Task.Run(async () =>
        {
            // The loop ends once a connection sets IsConnected, or when reconnecting is turned off
            // or cancelled.
            while (ReconnectAutomatically && (IsConnected == false) && !cancellation.IsCancellationRequested)
            {
                try
                {
                    ConnectToPort();
                    continue;
                }
                catch
                {
                }

                // The interval is logged in whole seconds: 3000 gives 3 and 1500 gives 1.
                logger.LogInformation("Reconnecting in {ReconnectionInterval}s", ReconnectionInterval / 1000);

                try
                {
                    // Stop cancels the delay; the swallowed exception leaves the loop condition to
                    // end the loop.
                    await Task.Delay(ReconnectionInterval, cancellation.Token);
                }
                catch
                {
                }
            }
        });
    }

    private void ConnectToPort()
    {
        var port = 0;

        try
        {
            // A missing, blank or non-numeric port is logged and rethrown. Without a database the
            // read always fails.
            var portString = database?.Read("SocketPortNumber");

            if (string.IsNullOrWhiteSpace(portString))
            {
                throw new Exception("Could not read socket port number");
            }

            port = int.Parse(portString);
        }
        catch
        {
            logger.LogWarning("Could not read service port");
            throw;
        }

        try
        {
            // The TcpClient constructor connects synchronously and throws if the port is closed.
            tcpClient = new TcpClient(hostname, port);
            StartReadingMessagesTask();
        }
        catch
        {
            logger.LogWarning("Could not connect to {Hostname} hostname on port {Port}", hostname, port);
            throw;
        }
    }

    private void StartReadingMessagesTask()
    {
        if (tcpClient == null)
        {
            throw new InvalidDataException("Tcp client is not initialized");
        }

        stream = tcpClient.GetStream();
        // Set before the read task starts, so Connected fires on the caller's thread and Send
        // works straight after.
        IsConnected = true;

        messagesTask = Task.Run(async () =>
        {
            var leftovers = string.Empty; // What could not be read during the first read attempt
            // Clears bytes left in the decoder by a previous connection.
            utf8Decoder.Reset();

            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Any failure, such as end of stream or cancellation, ends the read loop.
                    leftovers = await ReadMessage(leftovers);
                }
                catch
                {
                    // Break the reading loop on disconnect
                    break;
                }
            }

            tcpClient.Dispose();
            HandleDisconnect();
        });
    }

    private void HandleDisconnect()
    {
        // Auto-reconnect if enabled and not cancelled
        // Only restart if not disposed
        var shouldAutoReconnect = ReconnectAutomatically && !cancellation.IsCancellationRequested;
        IsConnected = false;

        if (shouldAutoReconnect && !disposed)
        {
            StartReconnectTask();
        }
    }

    private async Task<string> ReadMessage(string leftovers)
    {
        // A fresh buffer is used for each read.
        byte[] buffer = new byte[bufferSize];

        var readBytesCount = await stream.ReadAsync(buffer, cancellation.Token);

        if (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException();
        }

        // Zero bytes means the peer closed the connection.
        if (readBytesCount == 0)
        {
            throw new EndOfStreamException();
        }

        // Only the last byte tells whether this chunk ends on a message boundary.
        var hasDataEnd = buffer[readBytesCount - 1] == MessageDelimiterByte;

        // The decoder holds back a trailing incomplete UTF-8 sequence, so there can be fewer chars
        // than bytes.
        var decodedChars = new char[utf8Decoder.GetCharCount(buffer, 0, readBytesCount)];
        var decodedCount = utf8Decoder.GetChars(buffer, 0, readBytesCount, decodedChars, 0);
        var rawDataText = new string(decodedChars, 0, decodedCount);

        if (!string.IsNullOrWhiteSpace(leftovers))
        {
            rawDataText = leftovers + rawDataText;
        }

        // Encrypted payloads, which start with {"d", are never logged here.
        if (hasDataEnd && logger.IsEnabled(LogLevel.Trace) && !rawDataText.StartsWith("{\"d\""))
        {
            logger.LogTrace("Read data from network stream: {DataString}", DataMaskerHelper.MaskSensitiveData(rawDataText.TrimEnd(MessageDelimiterChar)));
        }

        // Empty frames from adjacent delimiters are dropped. For example, "A␁B␁" yields A and B
        // with no leftovers, while "A␁B" yields A and keeps B.
        var messagesFromRawData = rawDataText
            .Split(MessageDelimiterChar, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

        if (messagesFromRawData.Count > 0)
        {
            if (hasDataEnd)
            {
                leftovers = string.Empty;
            }
            else
            {
                // The last piece is incomplete. It is kept and prefixed to the next read, even
                // when the chunk held no delimiter at all.
                leftovers = messagesFromRawData.Last();
                messagesFromRawData.RemoveAt(messagesFromRawData.Count - 1);
            }
        }

        foreach (var message in messagesFromRawData)
        {
            try
            {
                IMessage messageObject;

                {
                    // Encryption is detected by this exact prefix, so the envelope must start with
                    // the "d" property and no leading whitespace.
                    if (message.StartsWith("{\"d\""))
                    {
                        EncryptedMessage? encryptedMessage = JsonSerializer.Deserialize<EncryptedMessage>(message, DefaultJsonOptions.Serialize);
                        if (encryptedMessage != null)
                        {
                            var decryptedData = EncryptionService.Decrypt(encryptedMessage, lcsRsaKeys);
                            messageObject = parser.Parse(decryptedData);
                        }
                        else { throw new InvalidOperationException("Encrypted data is missing in the message."); }
                    }
                    else
                    {
                        messageObject = parser.Parse(message);
                    }
                }

                logger.LogTrace("Received message: {Message}", messageObject);
                RunMessageCallbacks(messageObject);
            }
            catch (Exception ex)
            {
                // A failing message is logged and the remaining messages are still processed.
                logger.LogWarning("{Exception}", ex.ToString());
            }
        }

        return leftovers;
    }

    private void RunMessageCallbacks(IMessage message)
    {
        // A type whose handlers were all unregistered keeps an empty group, so nothing runs and no
        // warning is logged.
        if (handlersForMessageType.TryGetValue(message.Type, out var callbackGroup))
        {
            // Values is a snapshot, so handlers may register or unregister during the callbacks.
            foreach (var callback in callbackGroup.Values)
            {
                callback.Invoke(message);
            }
        }
        else
        {
            logger.LogWarning("No handler for {MessageType} message", message.Type);
        }
    }

    /// <summary>
    /// Dispose the instance
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose the instance
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            // Stop runs first so the read loop's disconnect handling does not start a reconnect.
            Stop();
            tcpClient?.Dispose();
            stream?.Dispose();

            lcsRsaKeys.Dispose();
            clientsPublicKey?.Dispose();
            cancellation?.Dispose();
        }

        disposed = true;
    }
}
